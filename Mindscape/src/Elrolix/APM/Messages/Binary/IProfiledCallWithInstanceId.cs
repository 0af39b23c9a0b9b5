namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Interface for profiled calls realines to method calls
    /// </summary>
    public interface IProfiledCallWithInstanceId
    {
        /// <summary>
        /// Gets or sets an id which relates the call the specific instance of the method. If this call can be traced to the same method but different objects this Id will be differnet. If this call can be traced to the same method and same instance (same 'this' pointer) this id should be the same.
        /// </summary>
        ulong InstanceId { get; set; }
    }
}
