/*
 * Stores profiled method info in memory, keyed by function id, so callers can add entries, look
 * one up by id, or copy them all into a new list.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Cache
{
    public class MethodInfoCache : IMethodInfoCache
    {
        private readonly Dictionary<int, ProfiledMethodInfo> _cache = new Dictionary<int, ProfiledMethodInfo>();

        public void Add(ProfiledMethodInfo info)
        {
            if(info == null)
            {
                return;
            }

            // An entry with a function id already in the cache replaces the earlier one, and a
            // null entry is ignored.
            _cache[info.FunctionId] = info;
        }

        public List<ProfiledMethodInfo> GetAll()
        {
            return _cache.Select(k => k.Value).ToList();
        }

        /// <summary>
        /// Returns null when the id is unknown.
        /// </summary>
        public ProfiledMethodInfo GetById(int functionId)
        {
            if (_cache.ContainsKey(functionId))
            {
                return _cache[functionId];
            }

            return null;
        }
    }
}
