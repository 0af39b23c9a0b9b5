/*
 * Holds the Elasticsearch provider name and the client class and method names as constants for
 * subclasses.
 */
namespace Mindscape.SyroRia.Transformers.Base
{
	/// <summary>
	/// Used for instrumentation code handling for Elasticsearch support.
	/// </summary>
	public abstract class ElasticSearchBase
	{
		/// <summary>
		/// Elasticsearch provider name.
		/// </summary>
		public const string ProviderName = "elasticsearch";

		/// <summary>
		/// The trailing dot limits a prefix match to types inside this namespace.
		/// </summary>
		internal const string ElasticSearchNetNamespace = "Elasticsearch.Net.";

		internal const string NestClientClassName = "Nest.ElasticClient";
		/// <summary>
		/// Three separate connection class names are kept, one for each naming used by different
		/// client versions.
		/// </summary>
		internal const string NestV1ConnectionClassName = "Elasticsearch.Net.Connection.HttpConnection";
		internal const string NestV2ConnectionClassName = "Elasticsearch.Net.HttpConnection";
		internal const string NestV6ConnectionClassName = "Elasticsearch.Net.HttpWebRequestConnection";
		internal const string RequestDataClassName = "Elasticsearch.Net.RequestData";
		internal const string CreateWebRequestMethodName = "CreateHttpWebRequest";
	}
}
