/*
 * Separates loading from reading: LoadInfo returns nothing and GetInfo returns InstanceMetadata.
 */
namespace Mindscape.SyroRia.Trace
{
    public interface IInstanceMetadataService
    {
        InstanceMetadata GetInfo();
        void LoadInfo();
    }
}
