/*
 * List of external call and external call info pairs, with nothing added.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.APM.Messages.Binary.Collections
{
  public class ExternalCallCollection : List<ExternalCallPair>
  {
  }
}
