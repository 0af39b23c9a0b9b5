/*
 * Builds up the HTTP details of the bundle's primary trace from separate ASP.NET Core calls. The
 * scheme comes from a return value, the host from a HostString argument, and the status code from
 * a return value. Every other matching call is passed to the injected details transformers. After
 * any field changes, the URI builder is asked to try to rebuild the URL, so the URL can be
 * assembled step by step as each part arrives, in whatever order the calls are processed.
 */
using System.Linq;
using Mindscape.SyroRia.Transformers.AspNetCore.HttpDetails;
using Mindscape.SyroRia.Transformers.AspNetCore.UriBuilders;
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.AspNetCore
{
    /// <summary>
    /// Populates the HTTP details for the outer most calls to ASP.NET
    /// </summary>
    public class PopulateAspNetCoreHttpDetails : AspNetCoreBase, ITraceTransformer
    {
        /// <summary>
        /// This builder is called after every update, with the partially filled details.
        /// </summary>
        private readonly IUriBuilder _uriBuilder;
        /// <summary>
        /// Handles and Transform both filter this array by MethodInfo, so one call can be handled
        /// by several transformers.
        /// </summary>
        private readonly IHttpDetailsTransformer[] _httpDetailTransformers;

        /// <summary>
        /// Creates a new PopulateAspNetCoreHttpDetails instance.
        /// </summary>
        public PopulateAspNetCoreHttpDetails(IUriBuilder uriBuilder, IHttpDetailsTransformer[] httpDetailTransformers)
        {
            this._uriBuilder = uriBuilder;
            this._httpDetailTransformers = httpDetailTransformers;
        }

        /// <summary>
        /// Determines if the specific call is applicable to this transformer.
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        public bool Handles(MethodPair method)
        {
            // IIS context, status code and HostString calls are accepted here even when no details
            // transformer matches them.
            if (method.MethodInfo.ClassName == WellKnownHttpRelatedNames.IISHttpContextClassName ||
                method.MethodInfo.MethodName == WellKnownHttpRelatedNames.HttpFeatureGetStatusCodeMethodName ||
                (method.MethodInfo.ClassName == WellKnownHttpRelatedNames.AspNetCoreHostStringClassName &&
                 method.MethodInfo.MethodName == WellKnownHttpRelatedNames.AspNetCoreHostStringFromUriComponentMethodName))
            {
                // Status code and HostString calls are read directly in Transform. An IIS context
                // call does nothing there unless a details transformer also matches it.
                return true;
            }

            return _httpDetailTransformers.Any(x => x.Handles(method.MethodInfo));
        }

        /// <summary>
        /// Modifies method call details to add HTTP URL and status code information.
        /// </summary>
        /// <param name="method">The method being instrumented</param>
        /// <param name="context"></param>
        public void Transform(MethodPair method, TransformerContext context)
        {
            // Details are written to the primary trace rather than context.Trace, so calls that
            // appear in child traces still update the request.
            var httpDetails = context.ProcessingContext.Bundle.PrimaryTrace as HttpTraceDetails;
            if (httpDetails == null)
            {
                return;
            }

            // The scheme is taken only when there is exactly one return value, and that value is
            // cast to string.
            if (method.MethodInfo.MethodName == WellKnownHttpRelatedNames.HttpFeatureGetSchemeMethodName &&
                method.Call.ReturnValue != null &&
                method.Call.ReturnValue.Values.Count == 1)
            {
                httpDetails.Scheme = (string) method.Call.ReturnValue.Values[0];
                TryBuildUrl(httpDetails);
            }
            else if (method.MethodInfo.MethodName == WellKnownHttpRelatedNames.AspNetCoreHostStringFromUriComponentMethodName &&
                     method.Call.Arguments != null && method.Call.Arguments.Count == 1 && method.Call.Arguments[0].Values.Count == 1)
            {
                // The host is the single value of the single argument.
                httpDetails.Host = (string) method.Call.Arguments[0].Values[0];
                TryBuildUrl(httpDetails);
            }
            else
            {
                var foundAny = false;
                // Matching transformers run in array order, so a later one can overwrite fields
                // set by an earlier one.
                foreach (var httpDetailsTransformer in _httpDetailTransformers.Where(x => x.Handles(method.MethodInfo)))
                {
                    httpDetailsTransformer.UpdateDetails(httpDetails, method);
                    foundAny = true;
                }

                if (foundAny)
                {
                    TryBuildUrl(httpDetails);
                }

                // This check runs even after transformers have handled the call, and the unboxing
                // cast needs the value to be a boxed int.
                if (method.MethodInfo.MethodName == WellKnownHttpRelatedNames.HttpFeatureGetStatusCodeMethodName &&
                    method.Call.ReturnValue != null &&
                    method.Call.ReturnValue.Values.Count == 1)
                {
                    httpDetails.StatusCode = (int) method.Call.ReturnValue.Values[0];
                    TryBuildUrl(httpDetails);
                }
            }
        }

        private void TryBuildUrl(HttpTraceDetails httpDetails)
        {
            _uriBuilder.TryUpdateUrl(httpDetails);
        }
    }
}
