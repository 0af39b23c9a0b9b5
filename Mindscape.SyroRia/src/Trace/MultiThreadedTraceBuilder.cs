/*
 * Builds one trace per profiled thread for a single traced request, kept in a map keyed by thread
 * id whose first entry is the root trace made in the constructor. EnsureCurrentTrace adds a trace
 * for each newly seen thread, and each Apply overload sends a wire command to its thread's trace:
 * a begin-call pushes a frame, and an end-call pops one and may finalize that thread. Once every
 * mapped trace is finalized, FinalizeAll completes the root together with the other traces sorted
 * by timestamp, guarded by a lock. TerminateThread replaces every trace with a ghost and re-opens
 * completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Model.WireProtocol.Commands;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Model.Conversion;
using Mindscape.SyroRia.Model.WireProtocol.ExtendedCommands;
using Mindscape.SyroRia.Services;

namespace Mindscape.SyroRia.Trace
{
    using System.Threading;

    public class MultiThreadedTraceBuilder<T> : TraceBuilderBase<T> where T : TraceDetails
    {
        private ITraceDetails _rootTrace = null;
        /// <summary>
        /// Keyed by thread id, except that a finished trace displaced by a new call on the same
        /// thread is moved to a negative key, so several entries can belong to one thread.
        /// </summary>
        private readonly Dictionary<int, ITraceDetails> _currentTraces;
        private int _sequenceNo = 1;

        public MultiThreadedTraceBuilder(IProcessConfigurationProvider configurationProvider, long uniqueTraceKey, int processId, int threadId) : base(configurationProvider, uniqueTraceKey, processId)
        {
            _currentTraces = new Dictionary<int, ITraceDetails>();

            // The root takes sequence number 1 and leaves the counter at 2; a threadId of 0 means
            // the thread is not yet known, and EnsureCurrentTrace rebinds it.
            _rootTrace = CreateDetailInstance(threadId, _sequenceNo++);
            _currentTraces.Add(threadId, _rootTrace);
        }

        public override ITraceDetails[] CurrentTraces
        {
            get
            {
                return _currentTraces.Values.ToArray();
            }
        }

        public override List<TraceDetails> Threads
        {
            get
            {
                return _currentTraces.Select(kvp => kvp.Value).OfType<TraceDetails>().ToList();
            }
        }

        /// <summary>
        /// Only the root is flagged; returns true only when this call set the flag, and false when
        /// there is no root or it was already discarded.
        /// </summary>
        public override bool DiscardCurrentTrace()
        {
            if (_rootTrace != null && !_rootTrace.Discard)
            {
                _rootTrace.Discard = true;
                return true;
            }
            return false;
        }

        protected override void Apply(BeginCallCommand command, ProfiledMethodInfo method)
        {
            if (command == null || method == null)
                return;

            var current = _currentTraces[command.ThreadId];
            if (current == null)
                return;

            // A new call on a thread whose trace has already finished starts a second trace for
            // that thread instead of extending the finished one.
            if (current.Finalized)
            {
                // Picks a key below zero and below every existing key, so it clashes with neither
                // a thread id nor an earlier parked trace: with keys {12, 15} it is min(0,12)-1 =
                // -1, and with {-1, 12, 15} it is -2.
                var freeSet = Math.Min(0, _currentTraces.Min(t => t.Key)) - 1;

                // Set the current into the map
                _currentTraces[freeSet] = current;

                // The fresh trace continues the parked one's sequence number and becomes current,
                // so the call below is recorded there.
                current = _currentTraces[command.ThreadId] = CreateDetailInstance(command.ThreadId, current.SequenceNo + 1);
            }

            var profiledMethodCall = command.GetProfiledMethodCall();
            if (profiledMethodCall == null)
                return; 
                
            if (method.Source.HasValue)
            {
                profiledMethodCall.Source = method.Source.Value;
            }

            current.Add(profiledMethodCall);
            current.Add(method);

            current.Push(profiledMethodCall);
        }
        protected override void Apply(EndCallCommand command)
        {
            if (command == null)
                return;

            var current = _currentTraces[command.ThreadId];
            if (current == null)
                return;
            
            current.Pop(command.FunctionId, command.IsTail, command.Timestamp, command.ReturnValue.ConvertToBinary());

            if (current.Finalized)
            {
                FinalizeThread(command.ThreadId, false);
            }
        }
        protected override void Apply(ExceptionRaisedCommand command)
        {
            if (command == null)
                return;

            var current = _currentTraces[command.ThreadId];
            if (current == null)
                return;

            AttachException(current, command);
        }
        protected override void Apply(UnwindCallCommand command)
        {
            if(command == null)
                return;

            var current = _currentTraces[command.ThreadId];
            if (current == null)
                return;

            UnwindFrame(current, command.FunctionId, command.Timestamp);
        }

        protected override void Apply(HttpIncomingRequestInformationCommand command)
        {
            if (command == null)
                return;

            var current = _currentTraces[command.ThreadId];
            if (current == null)
                return;

            // A plain trace is upgraded by copying its identity, timing, termination reason and
            // all collected lists into an HTTP trace, which then replaces the map entry so later
            // commands on this thread land in it.
            var httpTraceDetails = current as HttpTraceDetails;
            if (httpTraceDetails == null)
            {
                var newHttpTraceDetails = new HttpTraceDetails(current.ProcessId, current.ThreadId, current.SequenceNo, current.ApiKey)
                {
                    Frequency = current.Frequency,
                    Timestamp = current.Timestamp,
                    TerminationReason = current.TerminationReason
                };
                newHttpTraceDetails.Calls.AddRange(current.Calls);
                newHttpTraceDetails.Methods.AddRange(current.Methods);
                newHttpTraceDetails.Queries.AddRange(current.Queries);
                newHttpTraceDetails.ExternalCalls.AddRange(current.ExternalCalls);
                newHttpTraceDetails.Exceptions.AddRange(current.Exceptions);

                _currentTraces[command.ThreadId] = newHttpTraceDetails;
                httpTraceDetails = newHttpTraceDetails;
            }

            UpdateHttpInformation(httpTraceDetails, command);
        }

        protected override void Apply(HttpOutgoingRequestInformationCommand command)
        {
            if (command == null)
                return;

            var current = _currentTraces[command.ThreadId];
            if (current == null)
                return;

            AttachHttpInformation(current, command);
        }

        protected override void Apply(SqlInformationCommand command)
        {
            if (command == null)
                return;

            var current = _currentTraces[command.ThreadId];
            if (current == null)
                return;

            AttachSqlInformation(current, command);
        }

        protected override void EnsureCurrentTrace(CommandBase command)
        {
            if (command == null)
                return;
            // A root created for thread 0 is bound to the thread of the first command that arrives
            // here, moved under that key and announced once through OnTraceStarted.
            if (_rootTrace.ThreadId == 0)
            {
                _rootTrace.ThreadId = command.ThreadId;
                if (_currentTraces.ContainsKey(0)) _currentTraces.Remove(0);
                _currentTraces.Add(command.ThreadId, _rootTrace);
                OnTraceStarted(_rootTrace);
            }
            else if (_currentTraces.ContainsKey(command.ThreadId) == false)
            {
                // Each later thread gets the next sequence number; since the constructor left the
                // counter at 2, the first extra thread gets 3.
                var seqNo = Interlocked.Increment(ref _sequenceNo);
                _currentTraces.Add(command.ThreadId, CreateDetailInstance(command.ThreadId, seqNo));
            }
        }

        public override void TerminateThread(int threadId, TerminationReason terminationReason, long timestamp)
        {
            if (_currentTraces[threadId] == null)
                return;

            var rootThread = _rootTrace.ThreadId;
            // The values are copied before ghosts are built, so the map is not changed while being
            // read; FinalizeAll then completes the original traces, not the ghosts.
            var termination = _currentTraces.Values.ToArray().Select(t => TerminateAndConvertToGhost(t, terminationReason, timestamp)).ToArray();
            FinalizeAll();

            foreach (var t in termination)
            {
                _currentTraces[t.ThreadId] = t;
                if (rootThread == t.ThreadId)
                    _rootTrace = t;
            }

            // Clearing the flag lets a later FinalizeAll complete again, this time with the
            // ghosts.
            Finalized = false;
        }

        public override void FinalizeThread(int threadId, bool forced)
        {
            var currentTrace = _currentTraces.ContainsKey(threadId) ? _currentTraces[threadId] : null;
            if (currentTrace != null)
                currentTrace.Finalized = true;

            // Parked traces were finalized before being moved, so only the open per-thread traces
            // can hold this back.
            if (_currentTraces.All(t => t.Value.Finalized))
            {
                FinalizeAll();
            }
        }

        public override void FinalizeAll()
        {
            // Checked again inside the shared lock so that concurrent callers complete only once;
            // the root is excluded by reference and the rest are passed in timestamp order.
            if (!Finalized)
            {
                lock (_finalizationLock)
                {
                    if (!Finalized)
                    {
                        Complete(_rootTrace, _currentTraces.Where(t => t.Value != _rootTrace).Select(t => t.Value).OrderBy(t => t.Timestamp).ToList());
                        Finalized = true;
                    }
                }
            }
        }
    }
}
