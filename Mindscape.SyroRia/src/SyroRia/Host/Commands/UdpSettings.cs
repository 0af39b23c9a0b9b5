/*
 * Holds the port and multicast flag parsed from command-line options for a UDP-related command.
 */
using Spectre.Console.Cli;

namespace SyroRia.Host.Commands;

public class UdpSettings : CommandSettings
{
    [CommandOption("-p|--port <int>")]
    public int Port { get; set; }
    
    [CommandOption("-m|--multicast <bool>")]
    public bool UseMultiCast { get; set; }
}
