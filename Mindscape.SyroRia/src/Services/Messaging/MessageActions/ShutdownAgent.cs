/*
 * Handles a shutdown command: it records the reply, then starts a 10-second timer whose handler
 * ends the process with exit code 2. Execute returns true at once, and the exit happens later on a
 * timer thread.
 */
using System;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Model;
using Timer = System.Timers.Timer;

namespace Mindscape.SyroRia.Services.Messaging.MessageActions
{
  public class ShutdownAgent : ActionBase
  {
    public ShutdownAgent(AgentMessage agentMessage, ILogger logger) : base(agentMessage, logger)
    {
    }


    public override bool Execute()
    {
      Logger.Log("Received command to shut down the agent from Elrolix, shutting down in 10 seconds...");

      AgentMessage.Response = "Agent will shut down in 10 seconds.";

      Timer delayTimer = new Timer(10000);
      delayTimer.Elapsed += (sender, args) =>
      {
        Environment.Exit(2);
      };
      delayTimer.Start();

      return true;
    }
  }
}
