/*
 * A profiled method call that can also stand for several merged calls, keeping instance count,
 * summed processing time, minimum and maximum durations and error count.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class ProfiledMethodCall : ProfiledCall
    {
        public ulong InstanceId { get; set; }

        public int FunctionId { get; set; }

        public int ErrorCount { get; set; }

        public MethodCallSource Source { get; set; }

        public List<VariableInfo> Arguments { get; set; }
        public VariableInfo ReturnValue { get; set; }

        public int InstanceCount { get; set; }
        public long ProcessingDuration { get; set; }
        public long MinDuration { get; set; }
        public long MaxDuration { get; set; }

        public bool IsTail { get; set; }

        /// <summary>
        /// Merges a later call into this one; aggregate fields still at 0 are first seeded from
        /// this call's own Duration. Example: a call at timestamp 100 lasting 20 merged with one at
        /// 150 lasting 30 gives Duration 80 (from this start to that end), ProcessingDuration 50,
        /// MinDuration 20, MaxDuration 30 and InstanceCount 2.
        /// </summary>
        public void Add(ProfiledMethodCall call)
        {
            if (InstanceCount == 0)
                InstanceCount = 1;
            if (ProcessingDuration == 0)
                ProcessingDuration = Duration;
            if (MinDuration == 0)
                MinDuration = Duration;
            if (MaxDuration == 0)
                MaxDuration = Duration;

            Duration = call.Timestamp - Timestamp + call.Duration;
            ProcessingDuration += call.Duration;
            ErrorCount += call.ErrorCount;
            MinDuration = Math.Min(MinDuration, call.Duration);
            MaxDuration = Math.Max(MaxDuration, call.Duration);
            InstanceCount++;
        }
    }
}
