/*
 * Sampling methods a configuration can use; None is value zero and so the default.
 */
namespace Mindscape.SyroRia.Common.Model
{
    public enum DataSamplingMethod
    {
        None,
        Simple, 
        Thumbprint
    }
}
