/*
 * Polls the API for agent messages until cancelled, runs one action per message, and acknowledges
 * every message back to the API. Dependencies come in through MessageProcessorContext, which is
 * also handed to AgentMessageFactory to build each action.
 */
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Model;
using Mindscape.SyroRia.Statistics;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Threading;

namespace Mindscape.SyroRia.Services.Messaging
{
    public class ApiMessageProcessor
    {
        private readonly IAgentManagementService _agentManagementService;
        private readonly ILogger _logger;
        private readonly MessageProcessorContext _context;
        private readonly CancellationToken _token;
        private readonly IAgentConfiguration _configuration;

        public ApiMessageProcessor(MessageProcessorContext context, CancellationToken token)
        {
            _agentManagementService = context.AgentManagementService;
            _logger = context.Logger;
            _context = context;
            _token = token;
            _configuration = context.AgentConfiguration;
        }

        /// <summary>
        /// Blocks the caller until the token is cancelled. A failed poll or batch is logged, and
        /// polling resumes after the next interval.
        /// </summary>
        public void Execute()
        {
            while (!_token.IsCancellationRequested)
            {
                try
                {
                    var messages = _agentManagementService.CheckForMessages();
                    if (messages.Count > 0)
                    {
                        ProcessMessages(messages);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex);
                }

                // Waiting on the token's handle lets cancellation end the pause at once rather
                // than after the full PollForMessagesInterval.
                _token.WaitHandle.WaitOne(_configuration.PollForMessagesInterval);
            }

            _logger.Log("MessageProcessor stopped");
        }

        /// <summary>
        /// Every message is acknowledged, including those whose action could not be created; if
        /// acknowledging throws, the rest of the batch is abandoned and Execute logs the error.
        /// </summary>
        private void ProcessMessages(IEnumerable<AgentMessage> messages)
        {
            foreach (var message in messages)
            {
                try
                {
                    var action = AgentMessageFactory.GetMessageAction(message, _context);
                    ExecuteAction(action);
                }
                catch (Exception ex)
                {
                    message.Response = "Processing message failed with an error: " + ex.Message;
                }

                _agentManagementService.AcknowledgeMessage(message);
            }
        }

        /// <summary>
        /// An action runs only if Prepare returns true, and the bool that Execute returns is
        /// ignored. Rollback is attempted only when Execute throws, and a rollback failure is
        /// logged without being rethrown.
        /// </summary>
        private void ExecuteAction(IMessageAction action)
        {
            var prepared = action.Prepare();
            if (!prepared)
            {
                return;
            }

            try
            {
                action.Execute();
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                try
                {
                    _logger.Log("Error executing message action, trying rollback");
                    action.Rollback();
                }
                catch (Exception exroll)
                {
                    _logger.Log("Rollback failed with error");
                    _logger.LogException(exroll);
                }
            }
        }
    }

    /// <summary>
    /// Bundles the services that message actions need; the factory passes the relevant members to
    /// each action's constructor.
    /// </summary>
    public class MessageProcessorContext
    {
        public IAgentLogger Logger { get; set; }
        public AgentStatistics AgentStatistics { get; set; }
        public IAgentManagementService AgentManagementService { get; set; }
        public IApplicationSettingsManagementService ApplicationSettingsManagementService { get; set; }
        public IAgentConfiguration AgentConfiguration { get; set; }
    }
}
