namespace Mindscape.SyroRia.Transformers.Base
{
	/// <summary>
	/// Used for instrumentation code handling for API calls.
	/// </summary>
	public abstract class HttpExternalCallBase
	{
		/// <summary>
		/// Class and method names used to recognise outgoing HTTP requests in captured calls.
		/// </summary>
		internal const string HttpRequestCreatorClassName = "System.Net.HttpRequestCreator";
		internal const string HttpRequestCreatorMethodName = "Create";
		internal const string HttpRequestClassName = "System.Net.HttpWebRequest";
		internal const string HttpRequestResponseMethodName = "GetResponse";
	}
}
