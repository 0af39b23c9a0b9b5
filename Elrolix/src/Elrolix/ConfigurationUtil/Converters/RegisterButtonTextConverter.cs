/*
 * Maps a bound boolean to button caption text, but only when the parameter is "Text": true gives
 * "Unregister", while false or a non-boolean gives "Configure".
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Elrolix.ConfigurationUtil.Converters;

public class RegisterButtonTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        var showUnregister = value as bool? ?? false;
        // A missing parameter becomes empty, so it fails the "Text" check and the result is null.
        var detailPart = parameter as string ?? string.Empty;

        return detailPart == "Text"
            ? showUnregister ? "Unregister" : "Configure"
            : null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
