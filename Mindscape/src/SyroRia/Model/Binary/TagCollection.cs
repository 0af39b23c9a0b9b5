/*
 * Keeps a set of distinct, trimmed, non-blank tags, which Json.NET writes as TagList and without
 * Count.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Mindscape.SyroRia.Model.Binary
{
    public class TagCollection
    {
        private HashSet<string> _tagSet;
        [JsonProperty("TagList")]
        public HashSet<string> TagSet {
            get { return _tagSet; }
            // Copies the incoming set instead of keeping it, and a null value throws.
            set { _tagSet = new HashSet<string>(value); }
        }

        public TagCollection()
        {
            _tagSet = new HashSet<string>();
        }

        public void Add(string tag)
        {
            // A null tag throws here, and a whitespace-only tag trims to empty and is dropped.
            tag = tag.Trim();

            if (!string.IsNullOrWhiteSpace(tag))
            {
                _tagSet.Add(tag);
            }
        }

        public bool Contains(string tag)
        {
            // No trimming here, so " a" won't match a stored "a".
            return _tagSet.Contains(tag);
        }

        [JsonIgnore]
        public int Count => _tagSet.Count;
    }
}
