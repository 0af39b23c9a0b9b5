/*
 * Holds shared name constants that ASP.NET Core transformers inherit by deriving from this
 * abstract class, so they can match profiled frames by class, namespace or method name. The
 * constants ending in a dot are used as prefixes with StartsWith. The full class names are
 * compared for exact equality.
 */
namespace Mindscape.SyroRia.Transformers.Base
{
    public abstract class AspNetCoreBase
    {
        internal const string AspNetCoreKestrelSystemFrameClassName = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Infrastructure.LoggingThreadPool";
        internal const string AspNetCoreRuntimeEntryPointClassName = "Microsoft.AspNetCore.Hosting.Internal.HostingApplication";
        internal const string AspNetCoreKestrelScopingMethodName = "ASP.NET Core (Kestrel) Request Scope";

        internal const string AspNetRequestScopingClassName = "%ASP.NET.Request.Scope%";

        internal const string AspNetCoreIISNamespace = "Microsoft.AspNetCore.Server.IIS.Core.";
        internal const string AspNetCoreIISEntryPointClassName = "Microsoft.AspNetCore.Server.IIS.Core.IISHttpServer";
        /// <summary>
        /// Compared against MethodInfo.MethodName including the bracketed suffix, so the whole
        /// string must match as written.
        /// </summary>
        internal const string AspNetCoreIISEntryPointMethodName = "HandleRequest:[AsyncStateMachine]";
        internal const string AspNetCoreIISScopingMethodName = "ASP.NET Core (IIS) Request Scope";

        internal const string AspNetCoreHostStringClassName = "Microsoft.AspNetCore.Http.HostString";

        /// <summary>
        /// This prefix and the Ver2 and infrastructure prefixes below are checked side by side when
        /// removing Kestrel frames.
        /// </summary>
        internal const string AspNetCoreVer1KestrelHttpNamespace = "Microsoft.AspNetCore.Server.Kestrel.Internal.Http.";

        internal const string AspNetCoreVer2KestrelHttpNamespace = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.";
        internal const string AspNetCoreKestrelInfrastructureNamespace = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Infrastructure.";
    }
}
