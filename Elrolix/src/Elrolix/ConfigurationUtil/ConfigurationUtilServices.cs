using Elrolix.ConfigurationUtil.IIS;

namespace Elrolix.ConfigurationUtil;

/// <summary>
/// The shared, stateless services the views call; one instance of each serves the whole utility.
/// </summary>
internal static class ConfigurationUtilServices
{
    public static ProcessDetection.ProcessDetection ProcessDiscovery { get; } = new();

    public static ProcessDetection.ProcessDetails ProcessDetails { get; } = new();

    public static IISApplicationManager IisApplicationManager { get; } = new();
}
