/*
 * Describes one node of a call tree: its type, timings, arguments, exceptions, return value and
 * nested child calls, which are TraceCallMessage instances too. The subclasses in the other files
 * reuse it, set Type in their constructors and add their own fields. For Json.NET output,
 * properties marked DefaultValueHandling.Ignore are left out when zero or null, and the three
 * ShouldSerialize methods leave out empty lists. A leaf call with no data therefore writes little
 * more than Id, Type, Offset and TimeInMicroseconds.
 */
using Mindscape.Elrolix4Net.Attributes;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.APM.Messages
{
    [DoNotProfile]
    public class TraceCallMessage
    {
        /// <summary>
        /// Creating the three lists here lets callers add to them at once and lets the
        /// ShouldSerialize methods read Count. Type starts as Method, and each subclass constructor
        /// runs after this one and overwrites it.
        /// </summary>
        public TraceCallMessage()
        {
            Arguments = new List<TraceVariableMessage>();
            Children = new List<TraceCallMessage>();
            Exceptions = new List<TraceExceptionMessage>();
            Type = TraceCallType.Method;
        }

        public int Id { get; set; }

        public TraceCallType Type { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public ulong InstanceId { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string MethodName { get; set; }
        
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ClassName { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int ErrorCount { get; set; }

        public List<TraceVariableMessage> Arguments { get; set; }
        public List<TraceExceptionMessage> Exceptions { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public TraceVariableMessage ReturnValue { get; set; }

        public long Offset { get; set; }
        public long TimeInMicroseconds { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long TimeInMicrosecondsExcludingChildren { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long ProcessingTimeInMicroseconds { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long MinTimeInMicroseconds { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long MaxTimeInMicroseconds { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int InstanceCount { get; set; }

        public List<TraceCallMessage> Children { get; set; }

        /// <summary>
        /// Json.NET calls ShouldSerialize plus the property name before it writes that property, so
        /// an empty list is omitted. If a list property is set to null, these methods throw, so the
        /// lists must stay non-null.
        /// </summary>
        public bool ShouldSerializeArguments()
        {
            return Arguments.Count > 0;
        }

        public bool ShouldSerializeExceptions()
        {
            return Exceptions.Count > 0;
        }

        public bool ShouldSerializeChildren()
        {
            return Children.Count > 0;
        }
    }
}
