/*
 * Makes a yes-or-no sampling decision for each DetailsBundle through TakeSample.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Sampling
{
    public interface IDataSampler
    {
        bool TakeSample(DetailsBundle detailsBundle);
    }
}
