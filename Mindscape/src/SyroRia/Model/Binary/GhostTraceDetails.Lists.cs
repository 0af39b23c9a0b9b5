using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Model.Binary
{
    /// <summary>
    /// The parts of a ghost that hold what a trace records: a ghost records nothing, so the lists
    /// stay empty and there is no entry point.
    /// </summary>
    public partial class GhostTraceDetails
    {
        public ProfiledMethodCall EntryPoint
        {
            get { return null; }
        }

        public List<ProfiledMethodInfo> Methods { get; } = new List<ProfiledMethodInfo>(0);

        public List<ProfiledQueryInfo> Queries { get; } = new List<ProfiledQueryInfo>(0);

        public List<ProfiledExternalCallInfo> ExternalCalls { get; } = new List<ProfiledExternalCallInfo>(0);

        public List<ProfiledExceptionDetails> Exceptions { get; } = new List<ProfiledExceptionDetails>(0);

        public bool SetEntryPoint(int entryPointId, bool force)
        {
            return false;
        }
    }
}
