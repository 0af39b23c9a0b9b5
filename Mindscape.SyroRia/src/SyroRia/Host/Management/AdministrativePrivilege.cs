namespace SyroRia.Host.Management;

/// <summary>
/// Elevated means running as an administrator on Windows and as root elsewhere.
/// </summary>
public sealed class AdministrativePrivilege : IAdministrativePrivilege
{
    public bool IsElevated => Environment.IsPrivilegedProcess;
}
