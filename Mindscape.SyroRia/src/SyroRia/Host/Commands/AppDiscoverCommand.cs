/*
 * The same listing command as AppListCommand, under another name.
 */
using SyroRia.Host.Management;

namespace SyroRia.Host.Commands;

public sealed class AppDiscoverCommand(IAgentLocalApiClient client) : AppListCommand(client);
