/*
 * Variable values for call arguments and return values. The base holds only a VariableType, the
 * generic forms add a typed Value and the named forms add a Name.
 */
namespace Mindscape.Elrolix.APM.Messages
{
    public class TraceVariableMessage
    {
        public VariableType Type { get; set; }
    }

    public class NamedVariableMessage : TraceVariableMessage
    {
        public string Name { get; set; }
    }

    public class TraceVariableMessage<T> : TraceVariableMessage
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// This derives from NamedVariableMessage, not from TraceVariableMessage&lt;T&gt;, so a type
    /// check for TraceVariableMessage&lt;T&gt; won't match it.
    /// </summary>
    public class NamedVariableMessage<T> : NamedVariableMessage
    {
        public T Value { get; set; }
    }
}
