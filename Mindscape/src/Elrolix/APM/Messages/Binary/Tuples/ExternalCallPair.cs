/*
 * Holds an external call together with its external call info.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary.Tuples
{
  public class ExternalCallPair
  {
    public ProfiledExternalCall Call { get; set; }
    public ProfiledExternalCallInfo ExternalCallInfo { get; set; }
  }
}
