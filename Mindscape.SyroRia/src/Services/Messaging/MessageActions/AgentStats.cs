/*
 * Defines the shared shape of message actions and two concrete actions that put their result in
 * the message's Response for ApiMessageProcessor to send back. ActionBase supplies a Prepare that
 * always succeeds and a no-op Rollback, so subclasses override only Execute unless they need setup
 * or undo.
 */
using Mindscape.SyroRia.Model;
using Mindscape.SyroRia.Statistics;
using System.Linq;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Services.Messaging.MessageActions
{
    public abstract class ActionBase : IMessageAction
    {
        protected readonly AgentMessage AgentMessage;
        protected readonly ILogger Logger;

        protected ActionBase(AgentMessage agentMessage, ILogger logger)
        {
            AgentMessage = agentMessage;
            Logger = logger;
        }

        public virtual bool Prepare()
        {
            return true;
        }

        public abstract bool Execute();

        public virtual void Rollback() { }
    }

    public class AgentStats : ActionBase
    {
        private readonly AgentStatistics _statistics;

        public AgentStats(AgentMessage agentMessage, AgentStatistics statistics, ILogger logger) : base(agentMessage, logger)
        {
            _statistics = statistics;
        }

        /// <summary>
        /// Statistics are refreshed before serializing, so the response reflects the moment the
        /// message is handled.
        /// </summary>
        public override bool Execute()
        {
            _statistics.Refresh();
            AgentMessage.Response = JsonConvert.SerializeObject(_statistics);
            return true;
        }
    }

    public class ApplicationSettingsUpdate : ActionBase
    {
        private readonly IApplicationSettingsManagementService _applicationSettingsManagementService;

        public ApplicationSettingsUpdate(AgentMessage agentMessage, IApplicationSettingsManagementService applicationSettingsManagementService, ILogger logger)
            : base(agentMessage, logger)
        {
            _applicationSettingsManagementService = applicationSettingsManagementService;
        }

        /// <summary>
        /// The settings service reports its outcome through the out parameter, and that text
        /// becomes the message response whatever it says.
        /// </summary>
        public override bool Execute()
        {
            Logger.Log("Received command to update application settings from the API.");
            string resultMessage;
            _applicationSettingsManagementService.UpdateAll(out resultMessage);
            AgentMessage.Response =  resultMessage;
            return true;
        }
    }
}
