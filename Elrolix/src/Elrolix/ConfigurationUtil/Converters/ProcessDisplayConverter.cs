/*
 * Turns a bound boolean into a solid brush for one of four named color slots, selected by the
 * converter parameter. True takes the first hex color of the pair and false the second, so both
 * "Web" slots share "#202D47" as background only when false. An unknown or missing parameter
 * yields null, and ConvertBack always throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Elrolix.ConfigurationUtil.Converters;

public class ProcessDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-boolean value counts as false, so it gets the second color.
        var isWeb = value as bool? ?? false;
        var paramString = parameter as string;

        return paramString switch
        {
            "WebBackground" => Brush("#252E5E", "#202D47", isWeb),
            "WebForeground" => Brush("#AAB2FF", "#9AA5BB", isWeb),
            "ProfileBackground" => Brush("#163B36", "#202D47", isWeb),
            "ProfileForeground" => Brush("#43D19E", "#B5BED1", isWeb),
            _ => null
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    private static SolidColorBrush Brush(string trueColor, string falseColor, bool state)
    {
        return new SolidColorBrush(Color.Parse( state ? trueColor : falseColor ));
    }
}
