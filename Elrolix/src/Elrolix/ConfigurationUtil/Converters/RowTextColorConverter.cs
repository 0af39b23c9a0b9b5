using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Elrolix.ConfigurationUtil.Models;

namespace Elrolix.ConfigurationUtil.Converters;

/// <summary>
/// Converts an application to text color for clear category distinction
/// Gray for non-web (console/desktop), Green for profiled web, Blue for unprofiled web
/// </summary>
public class RowTextColorConverter : IValueConverter
{
    /// <summary>
    /// Checks IsWeb before IsProfiled, so a non-web application is always gray even if it is marked
    /// as profiled.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is IISSiteInfo site)
        {
            // Non-web applications - gray text
            if (!site.IsWeb)
                return new SolidColorBrush(Color.Parse("#909090"));
            
            // Profiled web sites - green text
            if (site.IsProfiled)
                return new SolidColorBrush(Color.Parse("#50C878"));
            
            // Unprofiled web sites - blue text
            return new SolidColorBrush(Color.Parse("#4A9EFF"));
        }
        
        // Any value that is not an IISSiteInfo, including null, gets the neutral default rather
        // than a category color.
        return new SolidColorBrush(Color.Parse("#E0E0E0")); // default light text
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // One-way only: a color cannot be mapped back to an application, so two-way binding is not
        // supported.
        throw new NotSupportedException();
    }
}
