/*
 * Transformer contract in which Handles selects method pairs and Transform applies changes using a
 * TransformerContext.
 */
namespace Mindscape.SyroRia.Transformers
{
  using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

  public interface ITraceTransformer
  {
    bool Handles( MethodPair method );
    void Transform( MethodPair method, TransformerContext context );
  }
}
