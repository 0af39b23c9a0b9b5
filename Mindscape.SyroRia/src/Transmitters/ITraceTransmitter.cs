/*
 * Sends a single TraceBundle and reports the outcome as a bool.
 */
namespace Mindscape.SyroRia.Transmitters
{
  using Mindscape.Elrolix.APM.Messages;

  public interface ITraceTransmitter
  {
    bool Send( TraceBundle bundle );
  }
}
