/*
 * Message kinds carried by AgentMessage.MessageType, numbered 0 to 3 in declaration order.
 */
namespace Mindscape.SyroRia.Services.Messaging
{
    public enum MessageType
    {
        Stats,
        Shutdown,
        BlacklistUpdate,
        SamplingSettingsUpdate
    }
}
