/*
 * Indexes the calls of one trace so transformers can look up method calls by id, instance id,
 * class name and parent id. The constructor walks the calls once in timestamp then id order. It
 * pairs each method call with its method info and adds it to each index, while every call, method
 * or not, also goes into a separate parent-id index. Lookups return null for missing keys and hand
 * back the live index lists. The indexes are filled only in the constructor, so calls added to
 * Trace later are not found by these lookups.
 */
namespace Mindscape.SyroRia.Transformers
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
    using Mindscape.Elrolix.APM.Messages.Binary;
    using Trace.PostProcess;

    public class TransformerContext
    {
        private ITraceDetails _trace;
        private PostProcessingBundleContext _bundleContext;

        private Dictionary<long, MethodPair> _methodCallsById = new Dictionary<long, MethodPair>();
        private Dictionary<ulong, List<MethodPair>> _methodCallsByInstanceId = new Dictionary<ulong, List<MethodPair>>();
        private Dictionary<string, List<MethodPair>> _methodCallsByClassName = new Dictionary<string, List<MethodPair>>();
        private Dictionary<int, List<MethodPair>> _methodCallsByParentId = new Dictionary<int, List<MethodPair>>();
        private Dictionary<int, List<ProfiledCall>> _allCallsByParentId = new Dictionary<int, List<ProfiledCall>>();
        private List<MethodPair> _all = new List<MethodPair>();

        public TransformerContext(ITraceDetails trace, PostProcessingBundleContext bundleContext)
        {
            _trace = trace;
            _bundleContext = bundleContext;

            // Because of this ordering, every index list runs earliest first: FirstOrDefault on
            // one gives the earliest call and LastOrDefault the latest.
            foreach (var call in _trace.Calls.OrderBy(c => c.Timestamp).ThenBy(c => c.Id))
            {
                if (!_allCallsByParentId.ContainsKey(call.ParentId))
                {
                    _allCallsByParentId.Add(call.ParentId, new List<ProfiledCall>());
                }
                _allCallsByParentId[call.ParentId].Add(call);

                if (!(call is ProfiledMethodCall methodCall))
                {
                    continue;
                }

                var method = new MethodPair
                {
                    Call = methodCall,
                    MethodInfo = _trace.FindMethodInfo(methodCall.FunctionId),
                };

                if (method.MethodInfo == null)
                {
                    // A single call without method info aborts construction of the whole context.
                    throw new TraceMissingInfoException($"Missing method info for trace {trace.Key}, cid:{methodCall.Id}, fid: {methodCall.FunctionId}");
                }

                _all.Add(method);
                // Dictionary.Add throws ArgumentException if two method calls share an id.
                _methodCallsById.Add(methodCall.Id, method);

                // Instance id 0 is not indexed, matching GetByInstanceId, which treats 0 as
                // absent.
                if (methodCall.InstanceId > 0L)
                {
                    if (!_methodCallsByInstanceId.ContainsKey(methodCall.InstanceId))
                    {
                        _methodCallsByInstanceId.Add(methodCall.InstanceId, new List<MethodPair>());
                    }

                    _methodCallsByInstanceId[methodCall.InstanceId].Add(method);
                }

                if (!_methodCallsByClassName.ContainsKey(method.MethodInfo.ClassName))
                {
                    _methodCallsByClassName.Add(method.MethodInfo.ClassName, new List<MethodPair>());
                }

                _methodCallsByClassName[method.MethodInfo.ClassName].Add(method);

                if (!_methodCallsByParentId.ContainsKey(method.Call.ParentId))
                {
                    _methodCallsByParentId.Add(method.Call.ParentId, new List<MethodPair>());
                }

                _methodCallsByParentId[method.Call.ParentId].Add(method);
            }
        }

        public ITraceDetails Trace => _trace;

        /// <summary>
        /// Returns the internal list itself, so changes made by the caller affect the context.
        /// </summary>
        public List<MethodPair> GetAll()
        {
            return _all;
        }

        public MethodPair GetById(long id)
        {
            // Ids of zero or below count as absent, which also ends GetAncestors at a call whose
            // parent id is 0.
            if (id <= 0L || !_methodCallsById.ContainsKey(id))
            {
                return null;
            }

            return _methodCallsById[id];
        }

        public List<MethodPair> GetByInstanceId(ulong instanceId)
        {
            if (instanceId == 0L || !_methodCallsByInstanceId.ContainsKey(instanceId))
            {
                return null;
            }

            return _methodCallsByInstanceId[instanceId];
        }

        public List<MethodPair> GetByClassName(string className)
        {
            if (!_methodCallsByClassName.ContainsKey(className))
            {
                return null;
            }

            return _methodCallsByClassName[className];
        }

        /// <summary>
        /// Holds method calls only; GetAllByParentId also returns the other ProfiledCall kinds.
        /// </summary>
        public List<MethodPair> GetByParentId(int parentId)
        {
            if (!_methodCallsByParentId.ContainsKey(parentId))
            {
                return null;
            }

            return _methodCallsByParentId[parentId];
        }

        public List<ProfiledCall> GetAllByParentId(int parentId)
        {
            if (!_allCallsByParentId.ContainsKey(parentId))
            {
                return null;
            }

            return _allCallsByParentId[parentId];
        }

        public PostProcessingBundleContext ProcessingContext => _bundleContext;

        /// <summary>
        /// Return all profiled calls that are ancestors to this one.
        /// </summary>
        /// <param name="call">Call in question</param>
        public IEnumerable<MethodPair> GetAncestors(MethodPair call)
        {
            // Lazy: the chain is walked as the caller enumerates, nearest ancestor first, and
            // stops at the first parent id with no indexed method call.
            var currentCall = call;

            while ((currentCall = GetById(currentCall.Call.ParentId)) != null)
            {
                yield return currentCall;
            }
        }
    }
}
