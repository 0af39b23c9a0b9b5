using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Spectre.Console.Cli;
using SpectreValidationResult = Spectre.Console.ValidationResult;

namespace SyroRia.Host.Commands;

/// <summary>
/// Spectre does not read data annotations, so settings run theirs here. An option left out keeps
/// its default, so [Required] on a value type also refuses the default.
/// </summary>
internal static class SettingsValidation
{
    public static SpectreValidationResult Validate(CommandSettings settings)
    {
        foreach (var property in settings.GetType().GetProperties())
        {
            var value = property.GetValue(settings);
            var name = "--" + (property.GetCustomAttribute<CommandOptionAttribute>()?.LongNames.FirstOrDefault() ?? property.Name);
            foreach (var attribute in property.GetCustomAttributes<ValidationAttribute>())
            {
                var missing = attribute is RequiredAttribute && property.PropertyType.IsValueType &&
                              Equals(value, Activator.CreateInstance(property.PropertyType));
                if (missing || !attribute.IsValid(value)) return SpectreValidationResult.Error(attribute.FormatErrorMessage(name));
            }
        }

        return SpectreValidationResult.Success();
    }
}
