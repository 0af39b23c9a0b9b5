/*
 * Source of the raw API key text, which AppRegisterCommand reads before normalising it.
 */
namespace SyroRia.Host.Management;

public interface IApiKeyInput
{
    Task<string> ReadAsync(CancellationToken cancellationToken);
}
