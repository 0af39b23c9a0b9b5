/*
 * Attaches key:value string tags to traces. The tags are built from the registered tag pair
 * sources and cached per process id for a set number of seconds. TagTrace either reuses a fresh
 * cache entry or rebuilds the list from every source in registration order, then replaces the
 * trace's tag collection when there are any tags. A source added after a process is cached takes
 * effect for that process only once its entry expires.
 */
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Model.Binary;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Common.Interfaces.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Mindscape.SyroRia.Trace
{
    public class TraceTagger : ITraceTagger
    {
        private readonly IDateProvider _dateProvider;
        private readonly ConcurrentDictionary<int, ProcessTags> _processTagCache = new ConcurrentDictionary<int, ProcessTags>();
        private readonly int _cacheSeconds;
        private readonly List<ITagPairSource> _tagSources = new List<ITagPairSource>();
        private ILogger _logger;

        /// <summary>
        /// The default lifetime is 30 * 60 = 1800 seconds.
        /// </summary>
        public TraceTagger(IDateProvider dateProvider, ILogger logger, int cacheSeconds = 30 * 60)
        {
            _dateProvider = dateProvider;
            _cacheSeconds = cacheSeconds;
            _logger = logger;
        }

        public void AddTagPairSource(ITagPairSource source)
        {
            if (source != null)
            {
                _tagSources.Add(source);
            }
        }

        public void TagTrace(ITraceDetails trace)
        {
            var tags = GetTagsFromCache(trace.ProcessId);
            if (tags == null)
            {
                tags = new List<string>();
                for (var i = 0; i < _tagSources.Count; i++)
                {
                    foreach (var tagPair in _tagSources[i].GetTagPairs(trace.ProcessId))
                    {
                        // Null values are dropped; for example, MachineName with value HOST gives
                        // the tag MachineName:HOST.
                        if (tagPair.Value != null)
                        {
                            var finalTag = tagPair.Key + ":" + tagPair.Value;
                            tags.Add(finalTag);
                        }
                    }
                }
                // Cached even when the list is empty, so a process without tags is not queried
                // again until its entry expires.
                _processTagCache[trace.ProcessId] = new ProcessTags(tags, _dateProvider.UtcNow);
            }
            
            // With no tags, the trace's existing Tags are left as they are. Otherwise they are
            // replaced, not merged.
            if (tags.Count > 0)
            {
                trace.Tags = new TagCollection();
                foreach (var tag in tags)
                {
                    trace.Tags.Add(tag);
                }
            }
        }

        private List<string> GetTagsFromCache(int processId)
        {
            ProcessTags result;
            if (_processTagCache.TryGetValue(processId, out result))
            {
                // With the default of 1800 s, an entry stored 1800 s ago or more is removed and
                // null is returned, which makes TagTrace rebuild it.
                if ((_dateProvider.UtcNow - result.Timestamp).TotalSeconds >= _cacheSeconds)
                {
                    _processTagCache.TryRemove(processId, out result);
                    return null;
                }
                else
                {
                    return result.TagList;
                }
            }
            return null;
        }

        private class ProcessTags
        {
            public readonly List<string> TagList;
            public readonly DateTime Timestamp;

            public ProcessTags(List<string> tagList, DateTime timestamp)
            {
                TagList = tagList;
                Timestamp = timestamp;
            }
        }
    }
}
