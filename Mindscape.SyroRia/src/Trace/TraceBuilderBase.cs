using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Model.WireProtocol.ExtendedCommands;
using Mindscape.SyroRia.Services;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Model.WireProtocol.Commands;
using Mindscape.SyroRia.Model.WireProtocol;
using Mindscape.SyroRia.Model.Binary;
using Mindscape.SyroRia.Trace.Cache;
using VariableInfo = Mindscape.Elrolix.APM.Messages.Binary.VariableInfo;

namespace Mindscape.SyroRia.Trace
{
    /// <summary>
    /// Rebuilds per-thread call traces from profiler commands for one process and collects finished
    /// traces as bundles ready for sending. Command handling is left to subclasses. Completed
    /// bundles are guarded by their own lock because they are collected from another thread.
    /// </summary>
    public abstract class TraceBuilderBase<T> : ITraceBuilder
        where T : TraceDetails
    {
        #region Fields

        /// <summary>
        /// Maps FunctionId to method descriptions for this builder only. Entries may be null when a
        /// begin-call arrived for an unknown id. This dictionary is not locked.
        /// </summary>
        protected readonly Dictionary<int, ProfiledMethodInfo> _methods = new Dictionary<int, ProfiledMethodInfo>();

        private IMethodInfoCache _methodCache;
        private readonly IProcessConfigurationProvider _configurationProvider;
        private List<DetailsBundle> _completedBundles = new List<DetailsBundle>();
        private object _completedBundlesLock = new object();
        protected object _finalizationLock = new object();

        #endregion

        #region Constructor

        public TraceBuilderBase(IProcessConfigurationProvider configurationProvider, long uniqueKey, int processId)
        {
            _configurationProvider = configurationProvider;
            UniqueKey = uniqueKey;
            UniqueKeyAsText = uniqueKey.ToString();
            ProcessId = processId;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets PID of the process which produced the data reflected by this builder.
        /// </summary>
        public int ProcessId { get; private set; }

        /// <summary>
        /// Gets the unique key used to track the data by this builder.
        /// </summary>
        public long UniqueKey { get; private set; }

        /// <summary>
        /// Gets the text representation of the unique key.
        /// </summary>
        public string UniqueKeyAsText { get; private set; }

        /// <summary>
        /// Gets value indicatig whether the current builder is ready to broadcasting data.
        /// </summary>
        public bool Finalized { get; protected set; }

        public abstract ITraceDetails[] CurrentTraces { get; }
        public abstract List<TraceDetails> Threads { get; }
        public event EventHandler<ITraceDetails> TraceStarted;

        #endregion

        protected abstract void EnsureCurrentTrace(CommandBase command);

        public abstract void TerminateThread(int threadId, TerminationReason terminationReason, long timestamp);

        public abstract void FinalizeThread(int threadId, bool forced);

        public abstract void FinalizeAll();

        /// <summary>
        /// Discards current trace as not consistent with the client.
        /// </summary>
        /// <returns>A value indicating whether the current trace has been really discarded</returns>
        public abstract bool DiscardCurrentTrace();

        protected abstract void Apply(BeginCallCommand command, ProfiledMethodInfo method);

        protected abstract void Apply(EndCallCommand command);

        protected abstract void Apply(ExceptionRaisedCommand command);

        protected abstract void Apply(UnwindCallCommand command);

        protected abstract void Apply(HttpIncomingRequestInformationCommand command);

        protected abstract void Apply(HttpOutgoingRequestInformationCommand command);

        protected abstract void Apply(SqlInformationCommand command);

        #region Input commands processing

        public bool HasMethodCache
        {
            get { return _methodCache != null; }
        }

        public void AttachCache(IMethodInfoCache cache)
        {
            _methodCache = cache;
        }

        public bool HasCompletedBundles
        {
            get
            {
                // Takes the same lock as Complete and GetCompletedBundles, so the count is never
                // read while the list is swapped or appended to.
                lock (_completedBundlesLock)
                {
                    return _completedBundles.Count > 0;
                }
            }
        }

        /// <summary>
        /// Adds data to profiled trace, beginning the call.
        /// </summary>
        /// <param name="command">Command containing data to add</param>
        public void Append(BeginCallCommand command)
        {
            // Every Append first makes sure a current trace exists, so each Apply can assume one
            // is there.
            EnsureCurrentTrace(command);
            ProfiledMethodInfo method = null;
            if (_methods.ContainsKey(command.FunctionId))
            {
                method = _methods[command.FunctionId];
            }
            // When there is no cache, an unknown FunctionId leaves the method null, and Apply must
            // handle a null method. When a cache is attached, the lookup result is stored even if
            // it is null.
            if (method == null && _methodCache != null)
            {
                method = _methodCache.GetById(command.FunctionId);
                _methods[command.FunctionId] = method;
            }

            Apply(command, method);
        }

        /// <summary>
        /// Adds data to profiled trace, ending the call.
        /// </summary>
        /// <param name="command">Command containing data to add</param>
        public void Append(EndCallCommand command)
        {
            EnsureCurrentTrace(command);

            Apply(command);
        }

        /// <summary>
        /// Adds data to profiled trace, marking exception raised.
        /// </summary>
        /// <param name="command">Command containing data to add</param>
        public void Append(ExceptionRaisedCommand command)
        {
            EnsureCurrentTrace(command);

            Apply(command);
        }

        /// <summary>
        /// Adds data to profiled trace, marking exception handler begins.
        /// </summary>
        /// <param name="command">Command containing data to add</param>
        public void Append(UnwindCallCommand command)
        {
            EnsureCurrentTrace(command);

            Apply(command);
        }

        /// <summary>
        /// Adds data to profiled call about HTTP information.
        /// </summary>
        /// <param name="command">Command containing data to add</param>
        public void Append(HttpIncomingRequestInformationCommand command)
        {
            EnsureCurrentTrace(command);

            Apply(command);
        }

        /// <summary>
        /// Adds data to profiled HTTP call information.
        /// </summary>
        /// <param name="command">Command containing data to add</param>
        public void Append(HttpOutgoingRequestInformationCommand command)
        {
            EnsureCurrentTrace(command);

            Apply(command);
        }

        /// <summary>
        /// Adds data to profiled SQL call information.
        /// </summary>
        /// <param name="command">Command containing data to add</param>
        public void Append(SqlInformationCommand command)
        {
            EnsureCurrentTrace(command);

            Apply(command);
        }

        public virtual void Append(MethodInfoCommand command)
        {
            Append(command, null);
        }

        public virtual void Append(MethodInfo2Command command)
        {
            Append(command, command.Source);
        }

        /// <summary>
        /// A FunctionId that is already registered is ignored, so a duplicate description never
        /// replaces the first one. A cached entry is reused only when both the class name and the
        /// method name match the command. Otherwise a new entry is built from the command and added
        /// to the cache.
        /// </summary>
        private void Append(MethodInfoCommand command, MethodCallSource? source)
        {
            if (!_methods.ContainsKey(command.FunctionId))
            {
                ProfiledMethodInfo method = null;
                if (_methodCache != null)
                {
                    method = _methodCache.GetById(command.FunctionId);
                    if (method != null)
                    {
                        // A cached entry with the same id but different names is treated as stale
                        // and replaced by a new one.
                        if (method.ClassName != command.ClassName || method.MethodName != command.MethodName)
                        {
                            method = null;
                        }
                    }
                }

                if (method == null)
                {
                    method = new ProfiledMethodInfo
                    {
                        FunctionId = command.FunctionId,
                        ClassName = command.ClassName,
                        MethodName = command.MethodName,
                        Source = source
                    };

                    if (_methodCache != null)
                    {
                        _methodCache.Add(method);
                    }
                }

                _methods.Add(command.FunctionId, method);
            }
        }

        #endregion

        /// <summary>
        /// Flag the input trace thread to be broadcasted and completed.
        /// </summary>
        /// <param name="trace">Thread which builder is completed</param>
        protected void Complete(ITraceDetails trace)
        {
            // Traces that report that they should be discarded never reach a bundle.
            if (trace.ShouldBeDiscarded())
            {
                return;
            }

            lock (_completedBundlesLock)
            {
                DetailsBundle bundle = new DetailsBundle(trace);
                // Each bundle is stamped with the process type of the trace's own process, not of
                // this builder's ProcessId.
                bundle.ProcessType = _configurationProvider.GetProcessTypeById(trace.ProcessId);
                _completedBundles.Add(bundle);
            }
        }

        /// <summary>
        /// Flag the input trace thread to be broadcasted and completed.
        /// </summary>
        /// <param name="primary">Current thread which builder is completed</param>
        /// <param name="threads">Any other connected thread</param>
        protected void Complete(ITraceDetails primary, List<ITraceDetails> threads)
        {
            if (primary.ShouldBeDiscarded())
            {
                return;
            }

            // Connected threads that recorded no calls are left out of the bundle. The primary
            // trace is kept even if it is empty, unless it reports that it should be discarded.
            threads = threads.Where(t => t.Calls.Count > 0).ToList();

            lock (_completedBundlesLock)
            {
                DetailsBundle bundle = new DetailsBundle(primary, threads);
                bundle.ProcessType = _configurationProvider.GetProcessTypeById(primary.ProcessId);
                _completedBundles.Add(bundle);
            }
        }

        /// <summary>
        /// Gets the ready to broadcast data entities
        /// </summary>
        /// <returns>Collection of ready to broadcast data</returns>
        public List<DetailsBundle> GetCompletedBundles()
        {
            // Swaps in a fresh list under the lock and hands the old one to the caller, who then
            // owns it. Bundles completed after the swap go to the new list. The result is never
            // null, but it may be empty.
            List<DetailsBundle> completedBundles = null;
            lock (_completedBundlesLock)
            {
                completedBundles = _completedBundles;
                _completedBundles = new List<DetailsBundle>();
            }

            return completedBundles;
        }

        /// <summary>
        /// Creates the trace of one thread of this process, carrying the process's API key, and
        /// announces it.
        /// </summary>
        protected T CreateDetailInstance(int threadId, int sequenceNo)
        {
            var apiKey = _configurationProvider.GetConfigurationForProcess(ProcessId)?.ApiKey;
            var instance = (T)Activator.CreateInstance(typeof(T), ProcessId, threadId, sequenceNo, apiKey);
            OnTraceStarted(instance);
            return instance;
        }

        protected void OnTraceStarted(ITraceDetails instance)
        {
            // A null instance raises no event. The ?. call reads the handler once, so
            // unsubscribing concurrently cannot cause a null call.
            if (instance == null) return;
            TraceStarted?.Invoke(this, instance);
        }

        /// <summary>
        /// Unwinds stack directly for performance purposes.
        /// </summary>
        /// <param name="trace"></param>
        /// <param name="functionId"></param>
        /// <param name="timestamp"></param>
        protected void UnwindFrame(ITraceDetails trace, int functionId, long timestamp)
        {
            // Pops the top call only when its parent's function equals functionId. That means the
            // unwind has reached the parent frame. A root call (ParentId 0 or less) is never
            // popped here. SingleOrDefault throws if two calls share the parent id.
            ProfiledMethodCall startCall = trace.Peek();
            if (startCall != null && startCall.ParentId > 0)
            {
                ProfiledMethodCall parentCall = trace.Calls.OfType<ProfiledMethodCall>()
                    .SingleOrDefault(c => c.Id == startCall.ParentId);
                if (parentCall != null && functionId == parentCall.FunctionId)
                {
                    trace.Pop(startCall.FunctionId, false, timestamp, (VariableInfo)null);
                }
            }
        }

        /// <summary>
        /// Attaches exception information to current trace and stack.
        /// </summary>
        /// <param name="trace">Current thread trace entity</param>
        /// <param name="command">Command raising exception</param>
        protected void AttachException(ITraceDetails trace, ExceptionRaisedCommand command)
        {
            ulong instanceId = command.ObjectId;

            // Check if we already have an exception call frame
            if (trace.HasCallWithInstanceId(instanceId))
            {
                return;
            }

            // The exception is counted only when the top of the stack is a method call. With an
            // empty stack, or another kind of entry on top, it is dropped.
            if (trace.Peek() is ProfiledMethodCall current)
            {
                current.ErrorCount++;

                trace.Add(new ProfiledExceptionCall
                {
                    InstanceId = instanceId,
                    ParentId = current.Id,
                    Timestamp = command.Timestamp,
                    ExceptionId = -1
                });
            }
        }

        protected void UpdateHttpInformation(HttpTraceDetails httpTrace, HttpIncomingRequestInformationCommand httpInformation)
        {
            httpTrace.Url = httpInformation.Url;
            httpTrace.Verb = httpInformation.HttpVerb;
            // The incoming status code is stored as its numeric value.
            httpTrace.StatusCode = (int)httpInformation.StatusCode;
            httpTrace.Duration = httpInformation.Duration;
        }

        /// <summary>
        /// Attach HTTP information to the current trace
        /// </summary>
        /// <param name="trace">Current thread trace entity</param>
        /// <param name="httpInformation">HTTP call information</param>
        protected void AttachHttpInformation(ITraceDetails trace, HttpOutgoingRequestInformationCommand httpInformation)
        {
            var current = trace.Peek();
            if (current != null)
            {
                var url = new ProfiledExternalCallInfo
                {
                    Url = httpInformation.Url,
                    HttpVerb = httpInformation.HttpVerb,
                    StatusCode = httpInformation.StatusCode
                };
                // The info record is added first, so the call can refer to its CallId.
                trace.Add(url);

                var urlCall = new ProfiledExternalCall
                {
                    CallId = url.CallId,
                    ParentId = current.ParentId,
                    Timestamp = httpInformation.Timestamp,
                    Duration = httpInformation.Duration
                };
                trace.Add(urlCall);
            }
        }

        /// <summary>
        /// Attaches SQL information to the current trace.
        /// </summary>
        /// <param name="trace">Current thread trace entity</param>
        /// <param name="sqlInformation">SQL call information</param>
        protected void AttachSqlInformation(ITraceDetails trace, SqlInformationCommand sqlInformation)
        {
            var current = trace.Peek();
            // With an empty stack the query is dropped rather than recorded without a parent.
            if (current != null)
            {
                var querySql = new ProfiledQueryInfo
                {
                    Provider = sqlInformation.DataProvider,
                    Host = sqlInformation.Host,
                    Database = sqlInformation.Database,
                    CommandText = sqlInformation.Query
                };
                // The query record is added before the call, so the call can refer to its QueryId.
                trace.Add(querySql);

                var queryCall = new ProfiledQueryCall
                {
                    QueryId = querySql.QueryId,
                    ParentId = current.ParentId,
                    Timestamp = sqlInformation.Timestamp,
                    Duration = sqlInformation.Duration
                };
                trace.Add(queryCall);
            }
        }

        /// <summary>
        /// Terminates thread with given details and converts it to ghost
        /// </summary>
        /// <param name="traceDetails">Traced thread details</param>
        /// <param name="terminationReason">Thread termination reason</param>
        /// <param name="timestamp">Thread termination timestamp</param>
        /// <returns>Converted to ghost details with terminated thread</returns>
        protected ITraceDetails TerminateAndConvertToGhost(ITraceDetails traceDetails, TerminationReason terminationReason, long timestamp)
        {
            // Calling this again on an existing ghost returns it unchanged, so a repeated
            // termination never wraps it twice.
            if (traceDetails is GhostTraceDetails)
            {
                // already converted
                return traceDetails;
            }

            // The ghost wraps the original details before the termination reason is set and the
            // calls are popped, so the ghost and the original must share those details for the
            // changes to show up in the ghost.
            GhostTraceDetails ghostTrace = new GhostTraceDetails(traceDetails);
            traceDetails.TerminationReason = terminationReason;

            // Now finalize all pending calls, exactly as if all methods returned "normally"
            foreach (var call in ((TraceDetails)traceDetails).CopyCallStack())
            {
                traceDetails.Pop(call.FunctionId, false, timestamp, (VariableInfo)null);
            }

            return ghostTrace;
        }
    }
}
