/*
 * The outcome of agent registration. AgentConnector returns ConnectionError on a socket failure,
 * and Unknown is the default.
 */
namespace Mindscape.SyroRia.Common.Model
{
    public enum RegistrationStatus
    {
        Unknown,
        Registered,
        Deregistered,
        ConnectionError,
        ServerError,
        ServerErrorNotFound,
        ServerErrorDenied,
        ServerErrorInvalidApiKey,
        ServerErrorMismatchedRegistrationHash
    }
}
