namespace SyroRia.Host.Management;

/// <summary>
/// Whether this process may change IIS configuration.
/// </summary>
public interface IAdministrativePrivilege
{
    bool IsElevated { get; }
}
