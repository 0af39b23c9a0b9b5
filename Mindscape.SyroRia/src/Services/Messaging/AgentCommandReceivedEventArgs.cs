using System;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Services.Messaging
{
  /// <summary>
  /// An event argument used to read and write command details
  /// </summary>
  public class AgentCommandReceivedEventArgs : EventArgs
  {
    /// <summary>
    /// Gets or sets the command
    /// </summary>
    public string Command { get; set; }

    /// <summary>
    /// Gets or sets whether it succeeded
    /// </summary>
    public bool? CommandSucceeded { get; set; }

    /// <summary>
    /// Gets or sets the result message
    /// </summary>
    public string ResultMessage { get; set; }
  }
}
