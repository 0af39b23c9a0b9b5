/*
 * A command whose payload is only the shared header; parsing fills type, process, thread and
 * timestamp and reads nothing further.
 */
using System.IO;

namespace Mindscape.SyroRia.Model.WireProtocol.Commands
{
    public class DiscardTraceCommand : CommandBase
    {
        public override ICommand Parse(byte[] payload)
        {
            using (var stream = new MemoryStream(payload))
            {
                ParseHeader(stream);
            }

            return this;
        }

        public override string ToString()
        {
            return string.Format("{0} Discard Trace", base.ToString());
        }
    }
}
