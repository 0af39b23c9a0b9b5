using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Elrolix.ConfigurationUtil.Models;

namespace Elrolix.ConfigurationUtil.Converters;

/// <summary>
/// Converts an application to a background color for clear category distinction
/// Gray tint for non-web (console/desktop), Green tint for profiled web, Blue tint for unprofiled web
/// </summary>
public class RowBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Must keep the same branch order as RowTextColorConverter so each row's background tint
    /// matches its text category.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is IISSiteInfo site)
        {
            // Non-web applications - light gray background
            if (!site.IsWeb)
                return new SolidColorBrush(Color.Parse("#EEEEEE"));
            
            // Profiled web sites - light green background
            if (site.IsProfiled)
                return new SolidColorBrush(Color.Parse("#E8F5E9"));
            
            // Unprofiled web sites - very light blue background
            return new SolidColorBrush(Color.Parse("#E3F2FD"));
        }
        
        // Null or non-site values fall back to plain white.
        return new SolidColorBrush(Colors.White);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // One-way conversion; binding back throws.
        throw new NotSupportedException();
    }
}
