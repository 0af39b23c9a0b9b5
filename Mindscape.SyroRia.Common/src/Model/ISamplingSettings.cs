/*
 * A sampling method with a description and its settings serialized as JSON text.
 */
namespace Mindscape.SyroRia.Common.Model
{
    public interface ISamplingSettings
    {
        DataSamplingMethod SamplingMethod { get; }
        string Description { get; }

        string GetJsonSettings();
    }
}
