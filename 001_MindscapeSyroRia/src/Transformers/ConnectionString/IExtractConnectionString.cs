namespace Mindscape.SyroRia.Transformers.ConnectionString
{
  using System.Collections.Generic;
  using APM.Messages.Binary;
  using APM.Messages.Binary.Tuples;

  public interface IExtractConnectionString
  {
    /// <summary>
    /// Takes calls grouped by instance id plus the query list to fill; command and connection class
    /// names are passed as plain strings.
    /// </summary>
    void ProcessConnectionString( IEnumerable<MethodPair> callsByInstanceId,
                                  List<ProfiledQueryInfo> allQueryInfos,
                                  TransformerContext context,
                                  string commandClassName,
                                  string connectionClassName );
  }
}
