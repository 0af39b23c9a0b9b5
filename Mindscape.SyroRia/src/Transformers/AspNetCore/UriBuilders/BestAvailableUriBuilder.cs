/*
 * Fills an empty trace Url from the parts available, preferring scheme, host and path together and
 * falling back to the path alone. The return value says whether Url was set.
 */
namespace Mindscape.SyroRia.Transformers.AspNetCore.UriBuilders
{
    using global::System;
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Trace.PostProcess;

    public class BestAvailableUriBuilder : IUriBuilder
    {
        public bool TryUpdateUrl(HttpTraceDetails traceDetails)
        {
            // All three parts must be present and Url still empty. GetLeftPart keeps only scheme,
            // host and path, so a path "/cart?x=1" contributes just "/cart". A malformed result
            // throws TraceMissingInfoException.
            if (string.IsNullOrEmpty(traceDetails.Url) &&
                !string.IsNullOrEmpty(traceDetails.Scheme) &&
                !string.IsNullOrEmpty(traceDetails.Host) &&
                !string.IsNullOrEmpty(traceDetails.Path)
                )
            {
                try
                {
                    traceDetails.Url = new Uri(traceDetails.Scheme + "://" + traceDetails.Host + traceDetails.Path)
                        .GetLeftPart(UriPartial.Path);
                    return true;
                }
                catch (UriFormatException)
                {
                    throw new TraceMissingInfoException("Unable to build a valid URL from " +
                                                        traceDetails.Scheme + " and " + traceDetails.Host +
                                                        traceDetails.Path);
                }
            }

            // Reached when scheme or host is missing, or when Url is already set. The raw path,
            // query included, then becomes Url. False means Url was already set or there was no
            // path.
            if (!string.IsNullOrEmpty(traceDetails.Path) && string.IsNullOrEmpty(traceDetails.Url))
            {
                traceDetails.Url = traceDetails.Path;
                return true;
            }

            return false;
        }
    }
}
