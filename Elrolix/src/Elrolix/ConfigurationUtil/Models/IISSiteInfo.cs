/*
 * Holds the display data for one IIS site and derives text labels and a space-separated class
 * string from its web and profiling flags.
 */
using System.Diagnostics.CodeAnalysis;

namespace Elrolix.ConfigurationUtil.Models
{
    public class IISSiteInfo
    {
        public string Name { get; set; } = string.Empty;
        public int Id { get; set; }
        public bool IsProfiled { get; set; }
        public string Status { get; set; } = string.Empty;
        public string DotNetVersion { get; set; } = string.Empty;
        public string FrameworkType { get; set; } = string.Empty;
        public bool IsWeb { get; set; }
        public bool IsIIS { get; set; }
        public bool Show { get; set; }

        public string ApplicationType =>
            IsWeb ? "Web" : "Non-web";

        public string ProfilingStatus =>
            IsProfiled ? "Profiled" : "Not profiled";

        public string Classes => GetClasses();

        public IISSiteInfo()
        {
        }

        /// <summary>
        /// A non-web site yields an empty string whatever IsProfiled says. A profiled web site
        /// yields "web-app profiled", and an unprofiled web site yields "web-app".
        /// </summary>
        string GetClasses()
        {
            var classes = new List<string>();
            if (IsWeb)
            {
                classes.Add("web-app");
                if (IsProfiled) classes.Add("profiled");
            }

            return string.Join(" ", classes);
        }
    }
}
