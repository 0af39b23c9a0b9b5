using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Base
{
	/// <summary>
	/// Used for instrumentation code handling for Elrolix4Net client support.
	/// </summary>
	public abstract class Elrolix4NetCallBase
	{
		internal const string Elrolix4NetNamespace = "Mindscape.Elrolix4Net.";
		internal const string Elrolix4NetClientClassName = "Mindscape.Elrolix4Net.ElrolixClientBase";
		internal const string Elrolix4NetBuilderClassName = "Mindscape.Elrolix4Net.ElrolixMessageBuilder";
		internal const string Elrolix4NetIdentifierClassName = "Mindscape.Elrolix4Net.Messages.ElrolixIdentifierMessage";

		/// <summary>
		/// Identifies if a given call can be handled by this base class.
		/// </summary>
		public virtual bool Handles(MethodPair method)
		{
			// Ordinal prefix match on the namespace with its trailing dot, so only classes inside
			// that namespace are handled and culture settings have no effect.
			return method.MethodInfo.ClassName.StartsWith(Elrolix4NetNamespace, global::System.StringComparison.Ordinal);
		}
	}
}
