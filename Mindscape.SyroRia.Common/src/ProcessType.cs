/*
 * Defines the named process kinds: IIS, WindowsService and Standalone are implicitly 0, 1 and 2.
 */
namespace Mindscape.SyroRia.Common
{
    public enum ProcessType
    {
        IIS,
        WindowsService,
        Standalone,
        /// <summary>
        /// Explicit 99 stays fixed even if members are inserted above.
        /// </summary>
        Fallback = 99
    }
}
