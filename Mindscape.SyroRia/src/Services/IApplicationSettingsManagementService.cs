/*
 * UpdateAll returns success as a bool and hands back a result string through its out parameter.
 */
namespace Mindscape.SyroRia.Services
{
    public interface IApplicationSettingsManagementService
    {
        bool UpdateAll(out string result);
    }
}
