using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Model.Binary
{
    /// <summary>
    /// Represents a GhostTraceDetails.
    /// </summary>
    public partial class GhostTraceDetails : ITraceDetails
    {
        /// <summary>
        /// This holds only function ids, no calls, so the ghost can follow nesting depth while
        /// recording nothing.
        /// </summary>
        private readonly Stack<int> _functionIdStack = new Stack<int>();

        /// <summary>
        /// Creates an instance from the provided <see cref="ITraceDetails"/>
        /// </summary>
        /// <param name="traceDetails">The ghostified details</param>
        public GhostTraceDetails(ITraceDetails traceDetails)
        {
            // The identity fields are copied from the source. ApiKey is set to null so the ghost
            // never carries it.
            Key = traceDetails.Key;
            ApiKey = null; // don't want to distribute this
            ProcessId = traceDetails.ProcessId;
            ThreadId = traceDetails.ThreadId;
            SequenceNo = traceDetails.SequenceNo;
            Frequency = traceDetails.Frequency;
            ThreadType = traceDetails.ThreadType;

            // The stack is seeded only when the source is a TraceDetails. Any other ITraceDetails
            // starts with an empty stack.
            if (traceDetails is TraceDetails)
            {
                foreach (var call in (traceDetails as TraceDetails).CopyCallStack())
                {
                    // The pushes follow CopyCallStack's order, so the last id yielded ends up on
                    // top.
                    _functionIdStack.Push(call.FunctionId);
                }            
            }
        }

        #region Implementation of ITraceDetails

        /// <summary>
        /// Gets a unique key for the trace in the current context. The key will identify the trace together with the process id, but does not take into consideration thread id, and thus can be used for tasks or fibers.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Gets the api nkey used to identify user. This value is required for server side deserialization
        /// </summary>
        public string ApiKey { get; private set; }

        /// <summary>
        /// Gets the process id of the running process
        /// </summary>
        public int ProcessId { get; private set; }

        /// <summary>
        /// Gets or sets the thread id of the running thread
        /// </summary>
        public int ThreadId { get; set; }

        /// <summary>
        /// Gets or sets the Thread id of a thread that should be associated with a child
        /// </summary>
        public int OwnerThreadId { get; set; }

        /// <summary>
        /// Gets an increasing value that identifies processes within the same trace
        /// </summary>
        public int SequenceNo { get; private set; }

        /// <summary>
        /// Gets or sets the frequency of events. Value in nanoseconds.
        /// </summary>
        public long Frequency { get; set; }

        /// <summary>
        /// Gets or sets if this graph is finalized. Finalized graphs won't be updated with new calls or changes.
        /// </summary>
        public bool Finalized { get; set; }

        /// <summary>
        /// Gets or sets if this graph is primary thread which means it was created by application
        /// </summary>
        public bool IsPrimaryThread { get; set; }

        /// <summary>
        /// Gets or sets if this graph should be discarded by the InProcessor and not forwarded to spans
        /// </summary>
        public bool Discard { get; set; }

        /// <summary>
        /// Gets or sets what kind of thread this was
        /// </summary>
        public TraceThreadType ThreadType { get; set; }

        /// <summary>
        /// Gets or sets what kind of threading created the thread
        /// </summary>
        public ThreadingStyle ThreadingStyle { get; set; }

        /// <summary>
        /// Gets or sets the context id which should be set by the resolver during Finalization. This value can also be used to abort a thread.
        /// </summary>
        public string ContextId { get; set; }

        /// <summary>
        /// Gets or sets the user id of the user executing
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// The version number of the platform agent, like: 1.0.253.0
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Get or sets what caused the trace to be terminated, default is none, which normally means it was finalized via normal thread termination
        /// </summary>
        public TerminationReason TerminationReason { get; set; }

        /// <summary>
        /// Gets what should be displayed for the trace. The trace will be grouped by displayname.
        /// </summary>
        public string DisplayName
        {
            // This is always null, so ghost traces have no display name to group by.
            get { return null; }
        }

        /// <summary>
        /// Gets a displayname where automatic wildcarding has been applied so that Function(int) and Function(short) becomes Function(T)
        /// </summary>
        public string WildcardedDisplayName
        {
            get { return null; }
        }

        /// <summary>
        /// Gets or sets the tags on the graph
        /// </summary>
        public TagCollection Tags { get; set; }

        /// <summary>
        /// Gets the sum of time spent in this graph. Value in nanoseconds
        /// </summary>
        public long Duration { get; set; }

        /// <summary>
        /// Gets a compressed version of the details
        /// </summary>
        public byte[] Blob
        {
            get { return null; }
        }

        /// <summary>
        /// Gets or sets the timestamp at which this trace was started. 
        /// </summary>
        public DateTime Timestamp 
        {
            // Each read returns the current UTC time. Assigned values are discarded.
            get { return DateTime.UtcNow;  } 
            set {}
        }

        /// <summary>
        /// Gets all calls reported for the process
        /// </summary>
        public List<ProfiledCall> Calls
        {
            get { return _calls; }
        }
        /// <summary>
        /// This is an empty list with zero capacity. The Add methods never fill it.
        /// </summary>
        private readonly List<ProfiledCall> _calls = new List<ProfiledCall>(0);

        /// <summary>
        /// Gets information about a method based on the MethodInfo id.
        /// </summary>
        /// <param name="functionId">The functionid</param>
        /// <returns>Profilerd method corresponding to funtion</returns>
        public ProfiledMethodInfo FindMethodInfo(int functionId)
        {
            // This always returns null, since the ghost keeps no method descriptions.
            return null;
        }

        /// <summary>
        /// Adds a profiled event
        /// </summary>
        /// <param name="call"></param>
        public void Add(ProfiledCall call)
        {
            // do nothing
        }

        /// <summary>
        /// Adds a method
        /// </summary>
        /// <param name="method"></param>
        public void Add(ProfiledMethodInfo method)
        {
            // do nothing
        }

        /// <summary>
        /// Adds a database query;
        /// </summary>
        /// <param name="query"></param>
        public void Add(ProfiledQueryInfo query)
        {
            // do nothing
        }
        
        /// <summary>
        /// Adds an external call
        /// </summary>
        /// <param name="externalCallInfo"></param>
        public void Add(ProfiledExternalCallInfo externalCallInfo)
        {
            // do nothing
        }

        /// <summary>
        /// Adds a profiled exception
        /// </summary>
        /// <param name="details"></param>
        public void Add(ProfiledExceptionDetails details)
        {
            // do nothing
        }

        /// <summary>
        /// Removes a method call (which should also remove all its children)
        /// </summary>
        /// <param name="call"></param>
        public void Remove(ProfiledCall call)
        {
            // do nothing
        }

        /// <summary>
        /// Removes a method call (which when recursive should also remove all its children)
        /// </summary>
        /// <param name="call"></param>
        /// <param name="recursive"></param>
        public void Remove(ProfiledCall call, bool recursive)
        {
            // do nothing
        }

        #endregion

        /// <summary>
        /// Pushes a method call onto the current thread context
        /// </summary>
        /// <param name="call">The method call</param>
        public void Push(ProfiledMethodCall call)
        {
            // Only the id is kept. The call object itself is dropped.
            _functionIdStack.Push(call.FunctionId);
        }

        /// <summary>
        /// Pop the method call from the stack.
        /// </summary>
        /// <param name="functionId">The functionId of the method to pop</param>
        /// <param name="isTail">True if this was a tail call</param>
        /// <param name="timestamp">The timestamp of the pop</param>
        /// <param name="returnValue">The return value retrieved from the stack</param>
        public void Pop(int functionId, bool isTail, long timestamp, VariableInfo returnValue)
        {
            // number of calls popping is entirely undependable, since they often get reordered due to tail calls 
            // being reported before method end
            int? last;
            // Ids are popped until the matching one is removed or the stack runs out. Example:
            // with stack 1,2,3 (3 on top), Pop(2) removes 3 and 2 and leaves 1.
            do
            {
                // An empty stack yields null, which ends the loop.
                last = _functionIdStack.Count > 0 ? _functionIdStack.Pop() : (int?) null;
            }
            while (last != functionId && last != null);

            // if we got out of sync, or this was the last one mark it as finalized.
            if (last == null || _functionIdStack.Count == 0)
            {
                // The trace is finalized when the id was not found, which empties the stack, or
                // when the matching pop leaves the stack empty.
                Finalized = true;
            }
        }

        /// <summary>
        /// Peeks at the method call on top of the stack for the current thread (does not remove the call from the stack)
        /// </summary>
        /// <returns>The method call</returns>
        public ProfiledMethodCall Peek()
        {
            // This always returns null, because the ghost never holds call objects.
            return null;
        }

        /// <summary>
        /// Checks if the call tree contains a call with the supplied instance id
        /// </summary>
        /// <param name="instanceId">The instance id</param>
        /// <returns>True if a call with that id is in the tree</returns>
        public bool HasCallWithInstanceId(ulong instanceId)
        {
            // This always returns false, since no instance ids are recorded.
            return false;
        }

        /// <summary>
        /// Implements an interface to check if a given trace should be discarded.
        /// </summary>
        /// <returns>True if a given trace should be discarded.</returns>
        public bool ShouldBeDiscarded()
        {
            // This always returns true, so a ghost is always discarded.
            return true;
        }

        /// <summary>
        /// Cleans up for orphaned calls
        /// </summary>
        public void CleanRemovedCalls() { }

        /// <summary>
        /// Gets all method that is child i.e, are nested inside given parent
        /// </summary>
        /// <param name="parentId">The parentId</param>
        /// <returns>A list of profiled calls with a matching parent id</returns>
        public List<ProfiledCall> GetChildrenByParentId(int parentId)
        {
            // A new empty list is returned on each call.
            return new List<ProfiledCall>();
        }
    }
}
