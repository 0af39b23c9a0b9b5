/*
 * Tries to update the URL on HTTP trace details and returns whether it succeeded.
 */
namespace Mindscape.SyroRia.Transformers.AspNetCore.UriBuilders
{
  using Mindscape.Elrolix.APM.Messages.Binary;

  public interface IUriBuilder
  {
    bool TryUpdateUrl(HttpTraceDetails traceDetails);
  }
}
