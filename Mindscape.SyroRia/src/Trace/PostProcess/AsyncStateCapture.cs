using System.Collections.Generic;

namespace Mindscape.SyroRia.Trace.PostProcess
{
    /// <summary>
    /// Keep track of the state changes in an asynchrounous function
    /// </summary>
    public class AsyncStateCapture
    {
        /// <summary>
        /// Starts with empty thread and task lists, which callers fill in as the state changes.
        /// </summary>
        public AsyncStateCapture(ulong id, int state)
        {
            Id = id;
            State = state;
            Threads = new List<int>();
            Tasks = new List<ulong>();
        }

        public ulong Id { get; }
        public int State { get; set; }
        public List<int> Threads { get; }
        public List<ulong> Tasks { get; }
    }
}
