/*
 * Sends either one bundle or a list of bundles, and each overload returns a bool result.
 */
namespace Mindscape.SyroRia.Transmitters
{
  using System.Collections.Generic;
  using Mindscape.Elrolix.APM.Messages.Binary;

  public interface IBatchTransmitter
  {
    bool Send( DetailsBundle bundle );
    bool Send( List<DetailsBundle> bundles );
  }
}
