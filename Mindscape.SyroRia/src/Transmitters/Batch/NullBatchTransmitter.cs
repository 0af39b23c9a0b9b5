/*
 * Discards every bundle and batch without reading them and always reports success.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Transmitters.Batch
{
    public class NullBatchTransmitter : IBatchTransmitter
    {
        public bool Send(DetailsBundle bundle)
        {
            return true;
        }

        public bool Send(List<DetailsBundle> bundles)
        {
            return true;
        }
    }
}
