namespace Mindscape.SyroRia.Transformers.Base
{
	/// <summary>
	/// Used for instrumentation code handling for Redis support.
	/// </summary>
	public abstract class RedisBase
	{
		/// <summary>
		/// Maxiumum number of characters allowed for a query.
		/// </summary>
		public const int MaximumRedisQueryTextLength = 1024;

		/// <summary>
		/// Two Redis client libraries are recognised, each with its own command, factory and
		/// connection names.
		/// </summary>
		internal const string ServiceStackCommandClassName = "ServiceStack.Redis.RedisNativeClient";
		internal const string ServiceStackCommandMethodName = "SendCommand";
		internal const string ServiceStackCacheClientFactoryClassName = "ServiceStack.Redis.RedisCacheClientFactory";
		internal const string ServiceStackClientFactoryClassName = "ServiceStack.Redis.RedisClientFactory";
		internal const string ServiceStackClientFactoryMethodName = "CreateRedisClient";

		internal const string StackExchangeCommandClassName = "StackExchange.Redis.RedisDatabase";
		internal const string StackExchangeConnectionClassName = "StackExchange.Redis.ConnectionMultiplexer";
		internal const string StackExchangeGetDatabaseMethodName = "GetDatabase";

		/// <summary>
		/// Name of the Redis provider.
		/// </summary>
		public string ProviderName = "redis";
	}
}
