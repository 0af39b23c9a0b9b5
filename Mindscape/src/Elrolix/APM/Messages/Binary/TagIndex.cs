/*
 * Keeps tags in insertion order so that a tag's position serves as its offset. Duplicates are
 * stored again, and lookups return the first match.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class TagIndex
    {
        readonly IList<string> _tags = new List<string>();

        public bool Add(string tag)
        {
            // Null or empty tags are refused and not stored.
            if (string.IsNullOrEmpty(tag)) return false;
            _tags.Add(tag);
            return true;
        }

        /// <summary>
        /// Linear scan that returns null when the tag is absent; for example, after Add("a") and
        /// Add("b"), the offset of "b" is 1.
        /// </summary>
        public int? GetTagOffset(string tag)
        {
            for (int i = 0; i < _tags.Count; i++)
            {
                if (_tags[i] == tag) return i;
            }
            return null;
        }

        public string Get(int index)
        {
            if (index >= _tags.Count) return null;
            return _tags[index];
        }

        public List<string> ToList()
        {
            return _tags.ToList();
        }

        public int Count { get { return _tags.Count; } }
    }
}
