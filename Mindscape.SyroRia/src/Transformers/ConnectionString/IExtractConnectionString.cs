/*
 * A one-method contract that works on a connection string using method pairs, a query info list, a
 * transformer context, and the command and connection class names.
 */
namespace Mindscape.SyroRia.Transformers.ConnectionString
{
  using global::System.Collections.Generic;
  using Mindscape.Elrolix.APM.Messages.Binary;
  using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

  public interface IExtractConnectionString
  {
    /// <summary>
    /// allQueryInfos is typed as a mutable List rather than a read-only sequence, so an
    /// implementation can change its contents.
    /// </summary>
    void ProcessConnectionString( IEnumerable<MethodPair> callsByInstanceId,
                                  List<ProfiledQueryInfo> allQueryInfos,
                                  TransformerContext context,
                                  string commandClassName,
                                  string connectionClassName );
  }
}
