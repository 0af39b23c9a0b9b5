/*
 * Contract for a builder that takes wire-protocol commands for one process, with one Append
 * overload per command type, and builds per-thread TraceDetails from them. Threads can be
 * terminated with a TerminationReason and timestamp, or finalized one at a time or all together.
 * Completed work is taken out as a list of DetailsBundle. A method-info cache can be attached, and
 * a TraceStarted event reports new traces. A unique key in numeric and text form identifies the
 * builder.
 */
using System;
using System.Collections.Generic;
using Mindscape.SyroRia.Model.WireProtocol.Commands;
using Mindscape.SyroRia.Model.WireProtocol.ExtendedCommands;
using Mindscape.SyroRia.Trace.Cache;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace
{
    public interface ITraceBuilder
    {
        long UniqueKey { get; }
        string UniqueKeyAsText { get; }

        int ProcessId { get; }

        bool Finalized { get; }

        bool HasMethodCache { get; }

        List<TraceDetails> Threads { get; }

        bool HasCompletedBundles { get; }

        ITraceDetails[] CurrentTraces { get; }

        List<DetailsBundle> GetCompletedBundles();

        void AttachCache(IMethodInfoCache cache);

        event EventHandler<ITraceDetails> TraceStarted;

        void Append(BeginCallCommand command);

        void Append(EndCallCommand command);

        void Append(MethodInfoCommand command);

        void Append(MethodInfo2Command command);

        void Append(ExceptionRaisedCommand command);

        void Append(UnwindCallCommand command);

        void Append(HttpIncomingRequestInformationCommand command);
        void Append(HttpOutgoingRequestInformationCommand command);
        void Append(SqlInformationCommand command);

        void TerminateThread(int threadId, TerminationReason terminationReason, long timestamp);

        void FinalizeThread(int threadId, bool forced);

        void FinalizeAll();

        bool DiscardCurrentTrace();
    }
}
