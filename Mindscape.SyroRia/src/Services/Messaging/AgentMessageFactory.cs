/*
 * Turns an incoming agent message into a new action object by looking up a constructor delegate
 * for its MessageType. Both blacklist and sampling updates map to ApplicationSettingsUpdate. A
 * type missing from the table throws ArgumentOutOfRangeException, which ApiMessageProcessor
 * catches and records as the message's failure response.
 */
using System;
using System.Collections.Generic;
using Mindscape.SyroRia.Model;
using Mindscape.SyroRia.Services.Messaging.MessageActions;
using Mindscape.SyroRia.Common.Diagnostics.Log;

namespace Mindscape.SyroRia.Services.Messaging
{
    public class AgentMessageFactory
    {
        private static readonly IDictionary<MessageType, Func<AgentMessage, MessageProcessorContext, IMessageAction>> AllMessageActions = new Dictionary<MessageType, Func<AgentMessage, MessageProcessorContext, IMessageAction>>
        {
            { MessageType.Stats, (message, context) => new AgentStats(message, context.AgentStatistics, context.Logger) },
            { MessageType.Shutdown, (message, context) => new ShutdownAgent(message, context.Logger) },
            { MessageType.BlacklistUpdate, (message, context) => new ApplicationSettingsUpdate(message, context.ApplicationSettingsManagementService, context.Logger) },
            { MessageType.SamplingSettingsUpdate, (message, context) => new ApplicationSettingsUpdate(message, context.ApplicationSettingsManagementService, context.Logger) }
        };

        public static IMessageAction GetMessageAction(AgentMessage message, MessageProcessorContext context)
        {
            if (!AllMessageActions.ContainsKey(message.MessageType))
            {
                throw new ArgumentOutOfRangeException("message", "Unknown message.MessageType");
            }

            // A new action is built on every call, so no action state carries over between
            // messages.
            return AllMessageActions[message.MessageType].Invoke(message, context);
        }
    }
}
