/*
 * Holds one detected application as a settable record; its computed properties read the name and
 * flags each time they are called and turn them into display text.
 */
using System;

namespace Elrolix.ConfigurationUtil.ProcessDetection;

public class App
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DotNetVersion { get; set; } = string.Empty;
    public string FrameworkType { get; set; } = "Unknown";
    public bool IsProfiled { get; set; }
    public bool IsWeb { get; set; }
    public bool IsIIS
    {
        get
        {
            // True whenever the name starts with "IIS:" in any letter case, so "iis:Site" counts;
            // IsWeb is not consulted.
            return Name.StartsWith("IIS:", StringComparison.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// Depends only on IsWeb, so an IIS-named app with IsWeb false reports "Non-web".
    /// </summary>
    public string ApplicationType
    {
        get
        {
            if (!IsWeb)
            {
                return "Non-web";
            }
            return "Web";
        }
    }
    public string ProfilingStatus
    {
        get
        {
            if (!IsProfiled)
            {
                return "Not profiled";
            }
            return "Profiled";
        }
    }
}
