/*
 * Central table of class, method and argument names that the HTTP transformers compare with
 * recorded method info. The comparison is exact, case-sensitive string equality, so each value
 * must match the recorded spelling letter for letter.
 */
namespace Mindscape.SyroRia.Transformers.AspNetCore.HttpDetails
{
    public static class WellKnownHttpRelatedNames
    {
        public static readonly string HttpConnectionStartLineMethodName = "OnStartLine";
        public static readonly string KestrelHttp2ConnectionClassName = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.Http2Connection";
        public static readonly string KestrelHttp1ConnectionClassName = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.Http1Connection";
        public static readonly string HttpPathArgumentName = "HttpPath";
        /// <summary>
        /// Lower-case, unlike HttpPath; argument names are compared case-sensitively.
        /// </summary>
        public static readonly string HttpMethodArgumentName = "method";
        /// <summary>
        /// Explicit interface implementations carry the interface's full name before the member
        /// name, which is why the names in this group are long.
        /// </summary>
        public static readonly string HttpFeatureGetPathMethodName =
            "Microsoft.AspNetCore.Http.Features.IHttpRequestFeature.get_Path";
        public static readonly string HttpFeatureGetMethodMethodName =
            "Microsoft.AspNetCore.Http.Features.IHttpRequestFeature.get_Method";
        public static readonly string HttpFeatureGetSchemeMethodName =
            "Microsoft.AspNetCore.Http.Features.IHttpRequestFeature.get_Scheme";

        public static readonly string HttpFeatureGetStatusCodeMethodName =
            "Microsoft.AspNetCore.Http.Features.IHttpResponseFeature.get_StatusCode";

        public static readonly string IISHttpContextGetOriginalPathMethodName = "GetOriginalPath";
        public static readonly string IISHttpContextClassName = "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext";

        public static readonly string AspNetCoreHostStringClassName = "Microsoft.AspNetCore.Http.HostString";
        public static readonly string AspNetCoreHostStringFromUriComponentMethodName = "FromUriComponent";

        public static readonly string HttpClientClassName = "System.Net.Http.HttpClient";
        public static readonly string HttpClientPrepareRequestMessageMethodName = "PrepareRequestMessage";
    }
}
