/*
 * Fails HTTP traces whose URL ends in a static-file extension: scripts, stylesheets, source maps,
 * text, images or fonts. Non-HTTP traces, URLs with no extension and URLs that Path.GetExtension
 * rejects all pass with null.
 */
using System;
using System.IO;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public class StaticResourceWebFilter : TraceFilterBase, IBundleFilter
    {
        /// <summary>
        /// Matching against these lists and the literals below is exact and case-sensitive, so
        /// ".PNG" or ".JS" is not excluded.
        /// </summary>
        private static readonly string[] ImageExtensions = {".gif", ".png", ".jpg", ".jpeg", ".bmp", ".ico", ".svg"};
        private static readonly string[] FontExtensions = {".ttf", ".woff", ".woff2"};

        public string Name
        {
            get { return "Static Resource Web"; }
        }

        public override IFilterResult Accept(ITraceDetails trace)
        {
            var httpTrace = trace as HttpTraceDetails;
            if (httpTrace == null)
            {
                return null;
            }

            string extension = null;

            try
            {
                // If the URL holds characters that GetExtension rejects as a path, it throws
                // ArgumentException; that is caught, and the trace is handled as having no
                // extension.
                extension = Path.GetExtension(httpTrace.Url);
            }
            catch (ArgumentException)
            {
                // Invalid URL or extension
            }

            // Covers the null left by the catch and the empty string GetExtension returns when the
            // last segment has no dot.
            if (string.IsNullOrEmpty(extension))
            {
                return null;
            }

            // Check against the manual extension list
            if (extension == ".js")
            {
                return new FilterFailureResult("Excluding JavaScript");
            }
            if (extension == ".css")
            {
                return new FilterFailureResult("Excluding CSS");
            }
            if (extension == ".map")
            {
                return new FilterFailureResult("Excluding Map Files");
            }
            if (extension == ".txt")
            {
                return new FilterFailureResult("Excluding text files");
            }
            if (ImageExtensions.Contains(extension))
            {
                return new FilterFailureResult("Excluding image files");
            }
            if (FontExtensions.Contains(extension))
            {
                return new FilterFailureResult("Excluding font files");
            }

            return null;
        }
    }
}
