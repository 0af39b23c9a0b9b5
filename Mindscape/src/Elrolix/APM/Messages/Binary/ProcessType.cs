namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Enumerates types of processes we support and expect to receive on the wire
    /// </summary>
    public enum ProcessType
    {
        /// <summary>
        /// ASP.NET process in IIS
        /// </summary>
        IIS, 

        /// <summary>
        /// User, Local System, or Remote System Windows service
        /// </summary>
        WindowsService, 

        /// <summary>
        /// A general .NET application
        /// </summary>
        Standalone,

        /// <summary>
        /// CoreCLR / .NET Core application
        /// </summary>
        DotNetCore,

        /// <summary>
        /// ASP.NET / .NET Core app under IISExpress in debug mode
        /// </summary>
        IISExpress,

        /// <summary>
        /// Ruby app
        /// </summary>
        Ruby,

        /// <summary>
        /// NodeJS
        /// </summary>
        NodeJS,

        /// <summary>
        /// Fallback because the other Process Types weren't valid
        /// </summary>
        Fallback = 99,

        /// <summary>
        /// .NET process families named by the agent; they follow the values above so those keep their numbers
        /// </summary>
        CLRBackground,
        webapi,
        mvc,
        wcf,
        wpf
    }
}
