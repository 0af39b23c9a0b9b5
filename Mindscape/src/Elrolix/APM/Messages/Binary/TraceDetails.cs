/*
 * Builds one thread's profiled trace. Calls and method, query, external-call and exception records
 * are registered and given ids from two counters. Calls are linked into a parent-to-children
 * index, and a stack of open method calls follows method entry and exit through Push and Pop. Add
 * makes the first method call the entry point. Remove only marks calls, and CleanRemovedCalls
 * later drops them from Calls. The child index follows later parent changes through the
 * ParentUpdated event that Add subscribes to on each call.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix4Net.Attributes;
using Mindscape.SyroRia.Model.Binary;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
	[DoNotProfile]
	public class TraceDetails: ITraceDetails
	{
		/// <summary>
		/// Call ids at or above this value are counted by _methodSequence, which also numbers
		/// method FunctionIds. Lower ids share _sequence with queries, external calls and
		/// exceptions.
		/// </summary>
		const int MethodSequenceRangeStart = 10000000;
		int _sequence;
		int _methodSequence = MethodSequenceRangeStart;
		
		/// <summary>
		/// Id lookups behind the public lists; the Add overloads use them to skip duplicate ids.
		/// </summary>
		Dictionary<int, ProfiledMethodInfo> _methodsById = new Dictionary<int, ProfiledMethodInfo>();
		Dictionary<int, ProfiledQueryInfo> _queriesById = new Dictionary<int, ProfiledQueryInfo>();
		Dictionary<int, ProfiledExternalCallInfo> _externalCallsById = new Dictionary<int, ProfiledExternalCallInfo>();
		Dictionary<int, ProfiledExceptionDetails> _exceptionsById = new Dictionary<int, ProfiledExceptionDetails>();
		/// <summary>
		/// Maps a parent call id to the ids of its children; it is filled by Add, Push and
		/// UpdateParentMapping.
		/// </summary>
		Dictionary<int, HashSet<int>> _childrenByParent = new Dictionary<int, HashSet<int>>();
		Dictionary<int, ProfiledCall> _callsById = new Dictionary<int, ProfiledCall>();
		/// <summary>
		/// Method calls that have been entered but not yet exited, with the innermost on top.
		/// </summary>
		protected Stack<ProfiledMethodCall> _stack = new Stack<ProfiledMethodCall>();
		/// <summary>
		/// Instance ids of every added call that carries one, read by HasCallWithInstanceId.
		/// </summary>
		HashSet<ulong> _allInstanceIds = new HashSet<ulong>();

		public TraceDetails(int processId, int threadId, int sequenceNo, string apiKey)
		{
			this.ProcessId = processId;
			this.ThreadId = threadId;
			this.SequenceNo = sequenceNo;
			this.ApiKey = apiKey;
			this.Timestamp = DateTime.UtcNow;
			this.Frequency = 0;
			this.Queries = new List<ProfiledQueryInfo>();
			this.ExternalCalls = new List<ProfiledExternalCallInfo>();
			this.Methods = new List<ProfiledMethodInfo>();
			this.Calls = new List<ProfiledCall>();
			this.Exceptions = new List<ProfiledExceptionDetails>();
		}

		public string ApiKey { get; set; }
		public int ProcessId { get; set; }
		public int ThreadId { get; set; }
		public int OwnerThreadId { get; set; }
		public int SequenceNo { get; set; }
		public DateTime Timestamp { get; set; }
		public Int64 Frequency { get; set; }
		public string ContextId {get; set;}
		public string UserId { get; set; }
		public string Version { get; set; }
		public TerminationReason TerminationReason { get; set; }
		public ThreadingStyle ThreadingStyle { get; set; }
		public long Duration { get; set; }
		public TraceThreadType ThreadType { get; set; }
		public bool Finalized { get; set; }
		public bool IsPrimaryThread { get; set; }
		public bool Discard { get; set; }
		
		public ProfiledMethodCall EntryPoint { get; private set; }
		public List<ProfiledCall> Calls { get; private set; }
		public List<ProfiledMethodInfo> Methods { get; private set; }
		public List<ProfiledQueryInfo> Queries { get; private set; }
		public List<ProfiledExternalCallInfo> ExternalCalls { get; private set; }
		public List<ProfiledExceptionDetails> Exceptions { get; private set; }
		
		public byte[] Blob { get; set; }

		/// <summary>
		/// Joins the process, thread and sequence numbers; for example, 12, 7 and 3 give "12:7:3".
		/// </summary>
		public string Key { get { return ProcessId.ToString() + ":" + ThreadId.ToString() + ":" + SequenceNo.ToString(); } }
		
		/// <summary>
		/// Looks up the entry point's FunctionId in Methods and returns Class.Method, or fallback
		/// text when there is no entry point or no matching method.
		/// </summary>
		public virtual string DisplayName 
		{
			get
			{
				if (EntryPoint == null || Methods == null)
				{
					return "Empty trace";
				}

				for (int i = 0; i < Methods.Count; i++)
				{
					if (Methods[i].FunctionId == EntryPoint.FunctionId)
					{
						return Methods[i].ClassName + "." + Methods[i].MethodName;
					}
				}

				return "Unknown method";
			}
		}

		public virtual string WildcardedDisplayName
		{
			get
			{
				return DisplayName;
			}
		}

		public TagCollection Tags { get; set; }

		/// <summary>
		/// Passes force as true, so an existing entry point is replaced.
		/// </summary>
		public bool SetEntryPoint(int entryPointId)
		{
			return SetEntryPoint(entryPointId, true);
		}

		public bool SetEntryPoint(int entryPointId, bool force = false)
		{
			// Non-short-circuit or: the search runs when no entry point is set or when forced, and
			// the method returns false if no method call has that id.
			if(EntryPoint == null | force)
			{
				foreach (var c in Calls)
				{
					if(c is ProfiledMethodCall && c.Id == entryPointId)
					{
						SetEntryPoint((ProfiledMethodCall) c);
						return true;
					}
				}
			}
			return false;
		}

		private void SetEntryPoint(ProfiledMethodCall call)
		{
			EntryPoint = call;
			// The trace takes the entry point's duration only while its own Duration is still
			// zero.
			if(Duration == 0)
			{
				Duration = call.Duration;
			}
		}

		public List<ProfiledCall> GetChildrenByParentId(int parentId)
		{
			var children = new List<ProfiledCall>();
			// Returns an empty list when the parent is not a registered call or has no children.
			// The HashSet does not define the order of the children.
			if(_callsById.ContainsKey(parentId) == false || _childrenByParent.ContainsKey(parentId) == false) return children;

			foreach (var childId in _childrenByParent[parentId])
			{
				children.Add(_callsById[childId]);
			}

			return children;
		}

		public ProfiledCall GetProfiledCall(int id)
		{
			ProfiledCall call;
			if (_callsById.TryGetValue(id, out call))
			{
				return call;
			}
			return null;
		}

		public virtual void Add(ProfiledCall call)
		{
			// Id 0 gets the next _sequence value, so 5 becomes 6. An explicit id only raises the
			// counter of its own range, so later generated ids skip past it.
			if(call.Id == 0)
			{
				call.Id = ++_sequence;
			}
			else if(call.Id < MethodSequenceRangeStart)
			{
				if (call.Id > _sequence)
				{
					_sequence = call.Id;
				}
			}
			else
			{
				if (call.Id > _methodSequence)
				{
					_methodSequence = call.Id;
				}
			}

			Calls.Add(call);

			// Lets UpdateParentMapping keep the child index correct when this call's ParentId
			// changes later.
			call.ParentUpdated += UpdateParentMapping;
			if (call is IProfiledCallWithInstanceId && !_allInstanceIds.Contains(((IProfiledCallWithInstanceId)call).InstanceId))
			{
				_allInstanceIds.Add(((IProfiledCallWithInstanceId)call).InstanceId);
			}
			if (call.ParentId > 0)
			{
				if (!_childrenByParent.ContainsKey(call.ParentId))
				{
					_childrenByParent[call.ParentId] = new HashSet<int>();
				}
				_childrenByParent[call.ParentId].Add(call.Id);
			}
			// A later call with the same id replaces the earlier one here, while both stay in
			// Calls.
			_callsById[call.Id] = call;

			// The first method call added becomes the entry point.
			if(EntryPoint == null)
			{
				if(call is ProfiledMethodCall)
				{
					SetEntryPoint((ProfiledMethodCall) call);
				}
			}
		}

		void UpdateParentMapping(object sender, int previousParentId)
		{
			// previousParentId is the parent before the change; the new parent is read from the
			// call itself.
			var call = sender as ProfiledCall;
			if (call == null) return;

			if (_callsById.ContainsKey(call.Id) == false)
			{
				_callsById[call.Id] = call;
			}
			if (call.ParentId > 0 && _childrenByParent.ContainsKey(call.ParentId) == false)
			{
				_childrenByParent[call.ParentId] = new HashSet<int>();
			}
			// The registration and new-parent set above are ensured even when the parent did not
			// change.
			if (call.ParentId == previousParentId) return;
			if (_childrenByParent.ContainsKey(previousParentId))
			{
				_childrenByParent[previousParentId].Remove(call.Id);
			}
			if (call.ParentId > 0)
			{
				if (_childrenByParent[call.ParentId].Contains(call.Id) == false)
				{
					_childrenByParent[call.ParentId].Add(call.Id);
				}
			}
		}

		public virtual void Add(ProfiledMethodInfo method)
		{
			if(method != null)
			{
				// FunctionIds share _methodSequence with high-range call ids; for example, with
				// the counter at 10000000, a new method gets 10000001.
				if(method.FunctionId == 0)
				{
					method.FunctionId = ++_methodSequence;
				}
				else if(method.FunctionId > _methodSequence)
				{
					_methodSequence = method.FunctionId;
				}
				
				// A duplicate FunctionId is ignored, although it has already raised the counter.
				if(!_methodsById.ContainsKey(method.FunctionId))
				{
					Methods.Add(method);
					_methodsById[method.FunctionId] = method;
				}
			}
		}

		public virtual void Add(ProfiledQueryInfo query)
		{
			if(query != null)
			{
				// Queries, external calls and exceptions draw generated ids from the same
				// _sequence as low-range calls.
				if(query.QueryId == 0)
				{
					query.QueryId = ++_sequence;
				}

				if(!_queriesById.ContainsKey(query.QueryId))
				{
					Queries.Add(query);
					_queriesById[query.QueryId] = query;
				}
			}
		}

		public virtual void Add(ProfiledExternalCallInfo externalCallInfo)
		{
			if(externalCallInfo != null)
			{
				if(externalCallInfo.CallId == 0)
				{
					externalCallInfo.CallId = ++_sequence;
				}

				if(!_externalCallsById.ContainsKey(externalCallInfo.CallId))
				{
					ExternalCalls.Add(externalCallInfo);
					_externalCallsById[externalCallInfo.CallId] = externalCallInfo;
				}
			}
		}

		public virtual void Add(ProfiledExceptionDetails details)
		{
			if (details != null)
			{
				if (details.ExceptionId == 0)
				{
					details.ExceptionId = ++_sequence;
				}

				if (!_exceptionsById.ContainsKey(details.ExceptionId))
				{
					this.Exceptions.Add(details);
					_exceptionsById[details.ExceptionId] = details;
				}
			}
		}

		public void Remove(ProfiledCall call)
		{
			Remove(call, false);
		}

		public void Remove(ProfiledCall call, bool recursive)
		{
			// Recursive removal marks the whole subtree as removed; otherwise the children move to
			// the removed call's parent.
			if (recursive)
			{
				RemoveRecursive(call);
			}
			else
			{
				RemoveAndReparent(call);
			}
		}

		internal void RemoveRecursive(ProfiledCall call)
		{
			if (call == null) return;
			// The children are copied before the loop because each recursion resets a child's
			// ParentId, which can edit this set through UpdateParentMapping.
			if (_childrenByParent.ContainsKey(call.Id))
			{
				var children = new List<int>(_childrenByParent[call.Id]);
				
				foreach (var childId in children)
				{
					if (_callsById.ContainsKey(childId))
					{
						RemoveRecursive(_callsById[childId]);
					}
				}
			}
			// -1 detaches the call. It stays in Calls until CleanRemovedCalls runs, and the id
			// maps keep it.
			call.ParentId = -1;
			call.Removed = true;
		}

		internal void RemoveAndReparent(ProfiledCall call)
		{
			if (call == null) return;
			// Add never leaves a call with id 0, so such a call has no registered children to
			// move.
			if (call.Id == 0)
			{
				call.Removed = true;
				return;
			}
			if (_childrenByParent.ContainsKey(call.Id))
			{
				var children = new List<int>(_childrenByParent[call.Id]);
				foreach (var childId in children)
				{
					// Each child takes the removed call's parent; for example, removing B from A >
					// B > C makes C a child of A.
					_callsById[childId].ParentId = call.ParentId;
				}
			}
			call.ParentId = -1;
			call.Removed = true;
		}

		public void CleanRemovedCalls()
		{
			// Only Calls is rebuilt; the id map and the child index still hold the removed calls.
			var newCalls = new List<ProfiledCall>();
			foreach (var call in Calls)
			{
				if (!call.Removed)
				{
					newCalls.Add(call);
				}
			}
			Calls = newCalls;
		}

		public virtual void Push(ProfiledMethodCall call)
		{
			// A nested call's parent is the call on top of the stack. Push does not add the call
			// to Calls or _callsById.
			if(_stack.Count > 0)
			{
				call.ParentId = _stack.Peek().Id;
				if(!_childrenByParent.ContainsKey(call.ParentId))
				{
					_childrenByParent[call.ParentId] = new HashSet<int>(); 
				}
				_childrenByParent[call.ParentId].Add(call.Id);
			}

			_stack.Push(call);
		}

		public virtual void Pop(Int32 functionId, bool isTail, Int64 timestamp, VariableInfo returnValue)
		{
			ProfiledMethodCall call = null;

			// Pops until it finds a frame with the same FunctionId, dropping the inner frames
			// above it without a duration. With A, B, C on the stack (C on top), a Pop for B
			// discards C, times B and leaves A.
			do
			{
				if(_stack.Count > 0)
				{
					call = _stack.Pop();
				}
				else
				{
					call = null;
				}
				
				if(call != null && call.FunctionId == functionId)
				{
					break;
				}
			}
			while(call != null);

			// No frame matched and the stack is now empty, so the trace is marked finished without
			// timing this exit.
			if(call == null)
			{
				Finalized = true;
				return;
			}

			call.IsTail = isTail;
			call.ReturnValue = returnValue;
			// Duration runs from the call's own Timestamp to the exit timestamp, in the same
			// units.
			call.Duration = timestamp - call.Timestamp;

			// Leaving the outermost frame ends the trace unless the exit was a tail call. The
			// trace keeps the longest outermost duration seen.
			if(_stack.Count == 0)
			{
				Finalized = !isTail;
				if(Duration == 0)
				{
					Duration = call.Duration;
				}
				else
				{
					Duration = Math.Max(call.Duration, Duration);
				}
			}

		}

		public ProfiledMethodCall Peek()
		{
			if(_stack.Count == 0)
			{
				return null;
			}

			return _stack.Peek();
		}

		public bool HasCallWithInstanceId(UInt64 instanceId)
		{
			return _allInstanceIds.Contains(instanceId);
		}

		public bool ShouldBeDiscarded()
		{
			// A trace with no calls is discarded even when Discard is false.
			return Discard || Calls.Count == 0;
		}

		public ProfiledMethodInfo FindMethodInfo(string className, string methodName)
		{
			// Linear search that returns the first method matching both names.
			for (int i = 0; i < Methods.Count; i++)
			{
				if(Methods[i].ClassName == className && Methods[i].MethodName == methodName)
				{
					return Methods[i];
				}
			}

			return null;
		}

		public ProfiledMethodInfo FindMethodInfo(Int32 functionId)
		{
			return _methodsById.ContainsKey(functionId) ? _methodsById[functionId] : null;
		}
		
		public ProfiledMethodCall[] CopyCallStack()
		{
			// The array lists the innermost open call first.
			return _stack.ToArray();
		}

		public void TagCall(int callId, string tagString)
		{
			// Unknown call ids are ignored, and the call's tag collection is created on first use.
			if (_callsById.ContainsKey(callId) == false) return;

			var activeCall = _callsById[callId];
			if (activeCall.Tags == null)
			{
				activeCall.Tags = new TagCollection();
			}
			activeCall.Tags.Add(tagString);
		}
	}
}
