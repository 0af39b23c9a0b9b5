/*
 * Builds the trace for a single thread whose id is fixed at construction. EnsureCurrentTrace
 * creates the trace when the first command arrives and throws if that command comes from another
 * thread. Each Apply overload ignores a command when no trace exists or when it belongs to another
 * thread. Ending the outermost call, or calling FinalizeThread or FinalizeAll, completes the trace
 * and clears it, so the next command starts a new trace with the next sequence number.
 */
using System;
using System.Collections.Generic;
using Mindscape.SyroRia.Model.WireProtocol.Commands;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Model.Conversion;
using Mindscape.SyroRia.Model.WireProtocol.ExtendedCommands;
using Mindscape.SyroRia.Services;

namespace Mindscape.SyroRia.Trace
{
    public class SingleThreadedTraceBuilder<T> : TraceBuilderBase<T>  where T : TraceDetails
    {
        private ITraceDetails _currentTrace;
        private int _threadId;
        /// <summary>
        /// Incremented only when a trace is created, so the first trace gets 1 and a trace made
        /// after completion gets 2.
        /// </summary>
        private int _sequenceNo = 1;

        public SingleThreadedTraceBuilder(IProcessConfigurationProvider configurationProvider, long uniqueTraceKey, int processId, int threadId) : base(configurationProvider, uniqueTraceKey, processId)
        {
            _threadId = threadId;
        }

        public override ITraceDetails[] CurrentTraces
        {
            get
            {
                // The single element is null before the first command and after completion.
                return new[] { _currentTrace };
            }
        }

        public override List<TraceDetails> Threads
        {
            get
            {
                // A ghost trace is not a TraceDetails and is listed as null, which callers skip.
                return new List<TraceDetails> { _currentTrace as TraceDetails };
            }
        }

        public override bool DiscardCurrentTrace()
        {
            if (_currentTrace != null && !_currentTrace.Discard)
            {
                _currentTrace.Discard = true;
                return true;
            }
            return false;
        }

        protected override void Apply(BeginCallCommand command, ProfiledMethodInfo method)
        {
            // Commands from other threads are filtered here; EnsureCurrentTrace throws for them
            // only while no trace exists yet.
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
                return;

            var profiledMethodCall = command.GetProfiledMethodCall();
            if (profiledMethodCall == null)
                return; 

            _currentTrace.Add(profiledMethodCall);

            // Unlike in the multi-threaded builder, a call without method info is still recorded
            // and pushed.
            if (method != null)
            {
                _currentTrace.Add(method);

                if (method.Source.HasValue)
                {
                    profiledMethodCall.Source = method.Source.Value;
                }
            }

            _currentTrace.Push(profiledMethodCall);


        }
        protected override void Apply(EndCallCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
                return;

            _currentTrace.Pop(command.FunctionId, command.IsTail, command.Timestamp, command.ReturnValue.ConvertToBinary());

            // When the pop leaves the trace finalized, FinalizeThread completes the trace and
            // clears it.
            if (_currentTrace.Finalized)
            {
                FinalizeThread(command.ThreadId, false);
            }
        }
        protected override void Apply(ExceptionRaisedCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
                return;

            AttachException(_currentTrace, command);
        }
        protected override void Apply(UnwindCallCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
                return;

            UnwindFrame(_currentTrace, command.FunctionId, command.Timestamp);
        }

        protected override void Apply(HttpIncomingRequestInformationCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
                return;

            var httpTraceDetails = _currentTrace as HttpTraceDetails;
            // There is no upgrade here: incoming HTTP details are applied only when the trace was
            // created as an HttpTraceDetails.
            if (httpTraceDetails != null)
            {
                UpdateHttpInformation(httpTraceDetails, command);
            }
        }

        protected override void Apply(HttpOutgoingRequestInformationCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
                return;

            AttachHttpInformation(_currentTrace, command);
        }

        protected override void Apply(SqlInformationCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
                return;

            AttachSqlInformation(_currentTrace, command);
        }

        protected override void EnsureCurrentTrace(CommandBase command)
        {
            if (_currentTrace == null)
            {
                if (_threadId != command.ThreadId)
                    throw new InvalidOperationException(string.Format("Thread mismatch, expected {0} but command specified {1}",
                        _threadId, command.ThreadId));

                _currentTrace = CreateDetailInstance(command.ThreadId, _sequenceNo++);
            }
        }

        public override void TerminateThread(int threadId, TerminationReason terminationReason, long timestamp)
        {
            if (_currentTrace == null)
                return;

            // The ghost is built before FinalizeThread completes and clears the original, and it
            // is then installed as the current trace while Finalized stays true.
            var termination = TerminateAndConvertToGhost(_currentTrace, terminationReason, timestamp);
            FinalizeThread(threadId, true);

            _currentTrace = termination;
        }

        public override void FinalizeThread(int threadId, bool forced)
        {
            // Both the builder's thread and the trace's own ThreadId are checked, so a completion
            // for the wrong thread throws instead of closing this trace.
            if (_threadId != threadId)
                throw new InvalidOperationException(string.Format("Thread mismatch, expected {0} but specified {1}",
                    _threadId, threadId));

            if (_currentTrace != null)
            {
                if (_currentTrace.ThreadId != threadId)
                    throw new InvalidOperationException(
                        string.Format("Mismatched thread on FinalizeThread call. Expected {0} but was {1}",
                            threadId, _currentTrace.ThreadId));

                Complete(_currentTrace);
                Finalized = true;
            }
            _currentTrace = null;
        }

        /// <summary>
        /// Completes like FinalizeThread but without the thread checks; called again after
        /// completion, it only clears a field that is already null.
        /// </summary>
        public override void FinalizeAll()
        {
            if (_currentTrace != null)
            {
                Complete(_currentTrace);
                Finalized = true;
            }
            _currentTrace = null;
        }
    }
}
