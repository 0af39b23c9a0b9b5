/*
 * Holds one thread's trace: process, thread and sequence identifiers, timing, the reason it ended
 * and an optional web transaction. It also keeps lists of queries, external calls and exceptions,
 * and holds the root of the call tree in Call.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages
{
    public class TraceMessage
    {
        /// <summary>
        /// Orphans is not created here, so it stays null until set, unlike the other three lists.
        /// </summary>
        public TraceMessage()
        {
            Queries = new List<TraceQueryMessage>();
            ExternalCalls = new List<TraceExternalApiMessage>();
            Exceptions = new List<TraceExceptionMessage>();
        }

        public DateTime Timestamp { get; set; } 
        public int ProcessId { get; set; }
        public int ThreadId { get; set; }
        public int OwnerThreadId { get; set; }
        public int SequenceNo { get; set; }
        public long Frequency { get; set; }
        public TerminationReason TerminationReason { get; set; }
        public ThreadingStyle ThreadingStyle { get; set; }
        public long TimeInMicroseconds { get; set; }
        public TraceTransactionMessage Transaction { get; set; }

        public List<TraceQueryMessage> Queries { get; set; }
        public List<TraceExternalApiMessage> ExternalCalls { get; set; }
        public List<TraceExceptionMessage> Exceptions { get; set; }

        public TraceCallMessage Call { get; set; }
        public List<TraceCallMessage> Orphans { get; set; }

        /// <summary>
        /// A transaction's URL wins. Without one, the name comes from the root call: ClassName
        /// "Orders" and MethodName "Save" give "Orders.Save". Call must therefore be set whenever
        /// Transaction is null.
        /// </summary>
        public string GetName()
        {
            if (Transaction != null)
                return Transaction.Url;
            return Call.ClassName + "." + Call.MethodName;
        }

        public string GetWildcardedName()
        {
            if (Transaction != null)
                return Transaction.WildcardedUrl ?? Transaction.Url;

            return Call.ClassName + "." + Call.MethodName;
        }
    }
}
