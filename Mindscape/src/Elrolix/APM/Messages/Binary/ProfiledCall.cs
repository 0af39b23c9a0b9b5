/*
 * Base record for one profiled call with its id, parent, timing and tags; changing the parent id
 * raises ParentUpdated so listeners can react.
 */
using System;
using Mindscape.Elrolix4Net.Attributes;
using Mindscape.SyroRia.Model.Binary;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class ProfiledCall
    {
        /// <summary>
        /// The int argument is the previous parent id; the new one is read from the sender.
        /// </summary>
        public event EventHandler<int> ParentUpdated;

        private int _parentId;

        public int Id { get; set; }

        public long Timestamp { get; set; }

        public long Duration { get; set; }

        public long DurationExcludingChildren { get; set; }

        public TagCollection Tags { get; set; }

        public int ParentId
        {
            get { return _parentId; }
            // Raises the event on every set, even when the value is unchanged.
            set
            {
                var old = _parentId;
                _parentId = value;

                ParentUpdated?.Invoke(this, old);
            }
        }

        public bool Removed { get; set; }
    }
}
