/*
 * Checks a profiled method through Handles, and UpdateDetails writes into HTTP trace details using
 * a method pair.
 */
namespace Mindscape.SyroRia.Transformers.AspNetCore.HttpDetails
{
  using Mindscape.Elrolix.APM.Messages.Binary;
  using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

  public interface IHttpDetailsTransformer
  {
    bool Handles( ProfiledMethodInfo methodInfo );
    void UpdateDetails( HttpTraceDetails details, MethodPair method );
  }
}
