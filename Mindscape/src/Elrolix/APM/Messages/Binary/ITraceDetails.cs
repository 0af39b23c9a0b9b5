using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    using Mindscape.SyroRia.Model.Binary;

    /// <summary>
    /// Represents the collected details of a trace. Each thread being traced has it's own trace.
    /// </summary>
    public interface ITraceDetails
    {
        /// <summary>
        /// Gets a unique key for the trace in the current context. The key will identify the trace together with the process id, but does not take into consideration thread id, and thus can be used for tasks or fibers. 
        /// </summary>
        string Key { get; }

        /// <summary>
        /// Gets the api nkey used to identify user. This value is required for server side deserialization
        /// </summary>
        string ApiKey { get; }

        /// <summary>
        /// Gets the process id of the running process
        /// </summary>
        int ProcessId { get; }

        /// <summary>
        /// Gets or sets the thread id of the running thread
        /// </summary>
        int ThreadId { get; set; }
        
        /// <summary>
        /// Gets or sets the Thread id of a thread that should be associated with a child 
        /// </summary>
        int OwnerThreadId { get; set; }
        
        /// <summary>
        /// Gets an increasing value that identifies processes within the same trace
        /// </summary>
        int SequenceNo { get; }

        /// <summary>
        /// Gets or sets the timestamp at which this trace was started. 
        /// </summary>
        DateTime Timestamp { get; set; }
        
        /// <summary>
        /// Gets or sets the frequency of events. Value in nanoseconds.
        /// </summary>
        Int64 Frequency { get; set; }

        /// <summary>
        /// Gets or sets the context id which should be set by the resolver during Finalization. This value can also be used to abort a thread.
        /// </summary>
        string ContextId { get; set; }

        /// <summary>
        /// Gets or sets the user id of the user executing
        /// </summary>
        string UserId { get; set; }

        /// <summary>
        /// Gets the version number of the platform agent, like: 1.0.253.0
        /// </summary>
        string Version { get; set; }

        /// <summary>
        /// Get or sets what caused the trace to be terminated, default is none, which normally means it was finalized via normal thread termination
        /// </summary>
        TerminationReason TerminationReason { get; set; }

        /// <summary>
        /// Gets or sets what kind of threading created the thread
        /// </summary>
        ThreadingStyle ThreadingStyle { get; set; }
        
        /// <summary>
        /// Gets the sum of time spent in this graph. Value in nanoseconds
        /// </summary>
        long Duration { get; set; }

        /// <summary>
        /// Gets or sets if this graph is finalized. Finalized graphs won't be updated with new calls or changes.
        /// </summary>
        bool Finalized { get; set; }

        /// <summary>
        /// Gets or sets what kind of thread this was
        /// </summary>
        TraceThreadType ThreadType { get; set; }

        /// <summary>
        /// Gets what should be displayed for the trace. The trace will be grouped by displayname.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Gets a displayname where automatic wildcarding has been applied so that Function(int) and Function(short) becomes Function(T)
        /// </summary>
        string WildcardedDisplayName { get; }

        /// <summary>
        /// Gets or sets if this graph is primary thread which means it was created by application
        /// </summary>
        bool IsPrimaryThread { get; set; }

        /// <summary>
        /// Gets or sets the tags on the graph
        /// </summary>
        TagCollection Tags { get; set; }

        /// <summary>
        /// Gets a compressed version of the details
        /// </summary>
        byte[] Blob { get; }

        /// <summary>
        /// Gets or sets if this graph should be discarded by the InProcessor and not forwarded to spans
        /// </summary>
        bool Discard { get; set; }

        /// <summary>
        /// Gets the method on the call stack farthest back which works as a sort of finger print for the method taken into dataset.
        /// </summary>
        ProfiledMethodCall EntryPoint { get; }

        /// <summary>
        /// Gets all calls reported for the process
        /// </summary>
        List<ProfiledCall> Calls { get; }

        /// <summary>
        /// Gets all methods reported for the process
        /// </summary>
        List<ProfiledMethodInfo> Methods { get; }

        /// <summary>
        /// Gets all queries reported for the process
        /// </summary>
        List<ProfiledQueryInfo> Queries { get; }

        /// <summary>
        /// Gets all external calls reported for the process
        /// </summary>
        List<ProfiledExternalCallInfo> ExternalCalls { get; }

        /// <summary>
        /// Gets all exceptions reported for the process
        /// </summary>
        List<ProfiledExceptionDetails> Exceptions { get; }

        /// <summary>
        /// Inteded for public use
        /// </summary>
        /// <param name="entryPointId">The entypointid</param>
        /// <param name="force">force</param>
        /// <returns>true if set entry point is successful.</returns>
        bool SetEntryPoint(int entryPointId, bool force);

        /// <summary>
        /// Gets information about a method based on the MethodInfo id. 
        /// </summary>
        /// <param name="functionId">The functionid</param>
        /// <returns>Profilerd method corresponding to funtion</returns>
        ProfiledMethodInfo FindMethodInfo(int functionId);
        
        /// <summary>
        /// Gets all method that is child i.e, are nested inside given parent
        /// </summary>
        /// <param name="parentId">The parentId</param>
        /// <returns>A list of profiled calls with a matching parent id</returns>
        List<ProfiledCall> GetChildrenByParentId(int parentId);

        /// <summary>
        /// Adds a profiled event
        /// </summary>
        /// <param name="call"></param>
        void Add(ProfiledCall call);

        /// <summary>
        /// Adds a method
        /// </summary>
        /// <param name="method"></param>
        void Add(ProfiledMethodInfo method);

        /// <summary>
        /// Adds a database query;
        /// </summary>
        /// <param name="query"></param>
        void Add(ProfiledQueryInfo query);

        /// <summary>
        /// Adds an external call
        /// </summary>
        /// <param name="externalCallInfo"></param>
        void Add(ProfiledExternalCallInfo externalCallInfo);
        
        /// <summary>
        /// Adds a profiled exception
        /// </summary>
        /// <param name="details"></param>
        void Add(ProfiledExceptionDetails details);
        
        /// <summary>
        /// Removes a method call (which should also remove all its children)
        /// </summary>
        /// <param name="call"></param>
        void Remove(ProfiledCall call);

        /// <summary>
        /// Removes a method call (which when recursive should also remove all its children)
        /// </summary>
        /// <param name="call"></param>
        /// <param name="recursive"></param>
        void Remove(ProfiledCall call, bool recursive);

        /// <summary>
        /// Cleans up for orphaned calls
        /// </summary>
        void CleanRemovedCalls();

        /// <summary>
        /// Pushes a method call onto the stack based on threadid
        /// </summary>
        void Push(ProfiledMethodCall call);
        
        /// <summary>
        /// Pops a method off a stack and logs the return call if supplied
        /// </summary>
        void Pop(int functionId, bool isTail, long timestamp, VariableInfo returnValue);
        
        /// <summary>
        /// Peeks at the method call on top of the stack for the current thread (does not remove the call from the stack)
        /// </summary>
        /// <returns>The method call</returns>
        ProfiledMethodCall Peek();
        
        /// <summary>
        /// Checks if the call tree contains a call with the supplied instance id
        /// </summary>
        /// <param name="instanceId">The instance id</param>
        /// <returns>True if a call with that id is in the tree</returns>
        bool HasCallWithInstanceId(ulong instanceId);

        /// <summary>
        /// Implements an interface to check if a given trace should be discarded.
        /// </summary>
        /// <returns>True if a given trace should be discarded.</returns>
        bool ShouldBeDiscarded();
    }
}
