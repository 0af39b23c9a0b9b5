using System;
using System.Collections.Generic;
using Mindscape.SyroRia.Common.Model;

namespace Mindscape.SyroRia.Common.Providers
{
  /// <summary>
  /// The contents of agent-configuration.json. A new instance has a new agent id; a loaded one
  /// keeps the stored id.
  /// </summary>
  public class AgentSettings
  {
    public Guid AgentId { get; set; } = Guid.NewGuid();

    public string DefaultApiKey { get; set; }

    public RegistrationStatus RegistrationStatus { get; set; }

    public List<ProcessConfiguration> ProcessConfiguration { get; set; } = new List<ProcessConfiguration>();
  }
}
