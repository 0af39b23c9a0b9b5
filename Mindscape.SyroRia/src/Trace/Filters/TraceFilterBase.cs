/*
 * Base for per-trace filters: subclasses implement Accept for a single trace. Accept for a bundle
 * applies it first to the primary trace, whose failure fails the whole bundle, and then to each
 * thread trace, dropping the ones that fail.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Filters
{
    public abstract class TraceFilterBase
    {
        /// <summary>
        ///     Process a new trace and return if it should be saved
        /// </summary>
        public abstract IFilterResult Accept(ITraceDetails trace);

        public virtual bool SaveDebugOutputOnFailure => false;

        public IFilterResult Accept(DetailsBundle bundle)
        {
            var result = Accept(bundle.PrimaryTrace);
            if (result != null && !result.Success)
            {
                return result;
            }

            if (bundle.ThreadTraces != null)
            {
                var removeThreads = new List<ITraceDetails>();
                foreach (var th in bundle.ThreadTraces)
                {
                    result = Accept(th);

                    // A null result counts as a pass.
                    if (result != null && !result.Success) removeThreads.Add(th);
                }

                // Removal waits until the loop ends, because removing from ThreadTraces while
                // enumerating it would break the enumeration.
                removeThreads.ForEach(t => bundle.ThreadTraces.Remove(t));
            }

            // Success is returned even when every thread trace has been removed.
            return new FilterSuccessResult();
        }
    }
}
