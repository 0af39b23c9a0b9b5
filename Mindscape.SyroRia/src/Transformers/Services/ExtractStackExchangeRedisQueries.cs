/*
 * Turns each recorded call on the Redis command class named by the base into a query record. The
 * method name is mapped to a Redis command, and the first argument's single captured value, when
 * there is one, is added to the command text. The call is then replaced in the trace by a query
 * call with the same parent, timestamp and duration. When the call has a positive instance id, the
 * last earlier get-database call whose return value equals that id gives the database, and the
 * last Connect call gives the host. Method names with no command mapping leave the trace
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Services
{
	/// <summary>
	/// The command and connection class names, the get-database method name and the provider name
	/// all come from the base class.
	/// </summary>
	public class ExtractStackExchangeRedisQueries : RedisBase, ITraceTransformer
	{
		public bool Handles(MethodPair method)
		{
			return method.MethodInfo.ClassName == StackExchangeCommandClassName;
		}

		public void Transform(MethodPair method, TransformerContext context)
		{
			// The Async suffix is stripped inside the mapping, so sync and async forms give the
			// same command; an unmapped name returns UNKNOWN and the call is kept as an ordinary
			// method call.
			var queryMethod = GetCommandFromMethodName(method.MethodInfo.MethodName);

			if (queryMethod == StackExchangeRedisCommand.UNKNOWN)
				return;

			// This stays null unless exactly one usable value is found below.
			string queryInfo = null;

			// Only the first argument is read. Its captured values are hard-cast to VariableInfo,
			// so a non-null value of any other type throws.
			if (method.Call.Arguments != null && method.Call.Arguments.Count > 0 && method.Call.Arguments[0].Values.Count > 0)
			{
				var values = (VariableInfo)method.Call.Arguments[0].Values[0];

				// When the first captured value is null or empty and there are exactly two
				// captured values, the second one is tried instead.
				if (values == null || values.Values.Count == 0)
				{
					if (method.Call.Arguments[0].Values.Count == 2)
					{
						values = (VariableInfo)method.Call.Arguments[0].Values[1];
					}
				}

				// Zero or several inner values leave queryInfo null, so the command text is just
				// the command name.
				if (values != null && values.Values.Count == 1)
				{
					queryInfo = values.Values[0].ToString();
				}
			}
			
			// Database starts as "0" and Host as "Unknown". They are replaced only when the
			// instance and connection lookups below succeed.
			var queryInfoForElrolix = new ProfiledQueryInfo
			{
				Provider = ProviderName,
				Database = "0",
			};

			// For example, StringGetAsync with the captured value session gives "GET session";
			// with no value it gives "GET".
			if (!string.IsNullOrEmpty(queryInfo))
			{
				queryInfoForElrolix.CommandText = queryMethod + " " + queryInfo;
			}
			else
			{
				queryInfoForElrolix.CommandText = queryMethod.ToString();
			}

			queryInfoForElrolix.Host = "Unknown";
			context.Trace.Add(queryInfoForElrolix);

			// The query call keeps the original call's parent, start and duration, so it takes the
			// same place in the timeline.
			var queryCallForElrolix = new ProfiledQueryCall
			{
				QueryId = queryInfoForElrolix.QueryId,
				ParentId = method.Call.ParentId,
				Timestamp = method.Call.Timestamp,
				Duration = method.Call.Duration,
			};

			// Without a positive instance id there is nothing to match a get-database call
			// against, so the defaults remain.
			if (method.Call.InstanceId > 0)
			{
				// Try to get database and host info


				var databaseCalls = context.GetByClassName(StackExchangeConnectionClassName);

				MethodPair database = null;

				if (databaseCalls != null && databaseCalls.Count > 0)
				{
					// The candidates are get-database calls that started no later than this
					// command and returned exactly one value. Of those, the one whose returned
					// value equals this call's instance id and comes last in list order is taken.
					database = databaseCalls.Where(p => p.Call.Timestamp <= method.Call.Timestamp && p.MethodInfo.MethodName == StackExchangeGetDatabaseMethodName && p.Call.ReturnValue != null && p.Call.ReturnValue.Values.Count == 1)
						.LastOrDefault(p =>
						{
							ulong instance;
							var value = p.Call.ReturnValue.Values[0];

							// The boxed return value must be an int or a long, or the unboxing
							// cast throws. A negative int wraps when cast to ulong; for example,
							// -1 becomes 18446744073709551615.
							if (value is int)
								instance = (ulong) (int) value;
							else
								instance = (ulong) (long) value;

							return instance == method.Call.InstanceId;
						});
				}


				if (database != null)
				{
					// The host comes from the last Connect call on the connection class in list
					// order. It is not filtered by time or by instance.
					var connection = context.GetByClassName(StackExchangeConnectionClassName).LastOrDefault(p => p.MethodInfo.MethodName == "Connect");

					// The Connect call must have exactly one argument with at least one captured
					// value; otherwise Host stays "Unknown" and Database stays "0".
					if (connection != null && connection.Call.Arguments != null && connection.Call.Arguments.Count == 1 && connection.Call.Arguments[0].Values.Count > 0)
					{
						queryInfoForElrolix.Host = connection.Call.Arguments[0].Values[0].ToString();

						// The database is read only after a host was found. It is the first
						// captured value of the get-database call's single argument.
						if (database.Call.Arguments != null && database.Call.Arguments.Count == 1 && database.Call.Arguments[0].Values.Count > 0)
						{
							queryInfoForElrolix.Database = database.Call.Arguments[0].Values[0].ToString();

							// A database of -1 is reported as "0", the same value as the default
							// above.
							if (queryInfoForElrolix.Database == "-1")
								queryInfoForElrolix.Database = "0";
						}
					}
				}
			}

			// The method frame is removed and the query call is added in its place, so the command
			// appears only once in the trace, as a query.
			context.Trace.Remove(method.Call);
			context.Trace.Add(queryCallForElrolix);
		}

		/// <summary>
		/// The match on the method name is exact and case-sensitive; for example,
		/// "HashDecrementAsync" becomes "HashDecrement", which maps to HINCRBY.
		/// </summary>
		public StackExchangeRedisCommand GetCommandFromMethodName(string methodName)
		{
			// This drops the five characters of "Async"; for example, "StringSetAsync" becomes
			// "StringSet".
			if (methodName.EndsWith("Async"))
				methodName = methodName.Substring(0, methodName.Length - 5);

			switch (methodName)
			{
				case "GeoAdd": return StackExchangeRedisCommand.GEOADD;
				case "GeoDistance": return StackExchangeRedisCommand.GEODIST;
				case "GeoHash": return StackExchangeRedisCommand.GEOHASH;
				case "GeoPosition": return StackExchangeRedisCommand.GEOPOS;
				case "GeoRadius": return StackExchangeRedisCommand.GEORADIUS;
				// Geo entries are stored in a sorted set in Redis, so removing a geo member is
				// reported as ZREM.
				case "GeoRemove": return StackExchangeRedisCommand.ZREM;
				// Some commands are shared by several client methods; both increment and decrement
				// map to HINCRBY here.
				case "HashDecrement":
				case "HashIncrement": return StackExchangeRedisCommand.HINCRBY;
				case "HashDelete": return StackExchangeRedisCommand.HDEL;
				case "HashExists": return StackExchangeRedisCommand.HEXISTS;
				case "HashGet": return StackExchangeRedisCommand.HGET;
				case "HashGetAll": return StackExchangeRedisCommand.HGETALL;
				case "HashKeys": return StackExchangeRedisCommand.HKEYS;
				case "HashLength": return StackExchangeRedisCommand.HLEN;
				case "HashScan": return StackExchangeRedisCommand.HSCAN;
				case "HashSet": return StackExchangeRedisCommand.HSET;
				case "HashValues": return StackExchangeRedisCommand.HVALS;
				case "HyperLogLogAdd": return StackExchangeRedisCommand.PFADD;
				case "HyperLogLogLength": return StackExchangeRedisCommand.PFCOUNT;
				case "HyperLogLogMerge": return StackExchangeRedisCommand.PFMERGE;
				case "KeyDelete": return StackExchangeRedisCommand.DEL;
				case "KeyDump": return StackExchangeRedisCommand.DUMP;
				case "KeyExists": return StackExchangeRedisCommand.EXISTS;
				case "KeyExpire": return StackExchangeRedisCommand.EXPIRE;
				case "KeyMigrate": return StackExchangeRedisCommand.MIGRATE;
				case "KeyMove": return StackExchangeRedisCommand.MOVE;
				case "KeyPersist": return StackExchangeRedisCommand.PERSIST;
				case "KeyRandom": return StackExchangeRedisCommand.RANDOMKEY;
				case "KeyRename": return StackExchangeRedisCommand.RENAME;
				case "KeyRestore": return StackExchangeRedisCommand.RESTORE;
				case "KeyTimeToLive": return StackExchangeRedisCommand.TTL;
				case "KeyType": return StackExchangeRedisCommand.TYPE;
				case "ListGetByIndex": return StackExchangeRedisCommand.LINDEX;
				case "ListInsertAfter":
				case "ListInsertBefore": return StackExchangeRedisCommand.LINSERT;
				case "ListLeftPop": return StackExchangeRedisCommand.LPOP;
				case "ListLeftPush": return StackExchangeRedisCommand.LPUSH;
				case "ListLength": return StackExchangeRedisCommand.LLEN;
				case "ListRange": return StackExchangeRedisCommand.LRANGE;
				case "ListRemove": return StackExchangeRedisCommand.LREM;
				case "ListRightPop": return StackExchangeRedisCommand.RPOP;
				case "ListRightPopLeftPush": return StackExchangeRedisCommand.RPOPLPUSH;
				case "ListRightPush": return StackExchangeRedisCommand.RPUSH;
				case "ListSetByIndex": return StackExchangeRedisCommand.LSET;
				case "ListTrim": return StackExchangeRedisCommand.LTRIM;
				case "Publish": return StackExchangeRedisCommand.PUBLISH;
				case "ScriptEvaluate": return StackExchangeRedisCommand.EVAL;
				case "SetAdd": return StackExchangeRedisCommand.SADD;
				case "SetContains": return StackExchangeRedisCommand.SISMEMBER;
				case "SetLength": return StackExchangeRedisCommand.SCARD;
				case "SetMove": return StackExchangeRedisCommand.SMOVE;
				case "SetPop": return StackExchangeRedisCommand.SPOP;
				case "SetMembers": return StackExchangeRedisCommand.SMEMBERS;
				case "SetRandomMember":
				case "SetRandomMembers": return StackExchangeRedisCommand.SRANDMEMBER;
				case "SetRemove": return StackExchangeRedisCommand.SREM;
				case "SetScan": return StackExchangeRedisCommand.SSCAN;
				case "Sort":
				case "SortAndStore": return StackExchangeRedisCommand.SORT;
				case "SortedSetAdd": return StackExchangeRedisCommand.ZADD;
				case "SortedSetDecrement":
				case "SortedSetIncrement": return StackExchangeRedisCommand.ZINCRBY;
				case "SortedSetRangeByRank": return StackExchangeRedisCommand.ZRANGE;
				case "SortedSetRangeByRankWithScores": return StackExchangeRedisCommand.ZRANGEBYSCORE;
				case "SortedSetRank": return StackExchangeRedisCommand.ZRANK;
				case "SortedSetRemove": return StackExchangeRedisCommand.ZREM;
				case "SortedSetRemoveRangeByRank": return StackExchangeRedisCommand.ZREMRANGEBYRANK;
				case "SortedSetRemoveRangeByScore": return StackExchangeRedisCommand.ZREMRANGEBYSCORE;
				case "SortedSetScan": return StackExchangeRedisCommand.ZSCAN;
				case "SortedSetScore": return StackExchangeRedisCommand.ZSCORE;
				case "StreamConsumerInfo":
				case "StreamGroupInfo":
				case "StreamInfo": return StackExchangeRedisCommand.XINFO;
				case "StreamDelete": return StackExchangeRedisCommand.XDEL;
				case "StreamLength": return StackExchangeRedisCommand.XLEN;
				case "StreamPending":
				case "StreamPendingMessages": return StackExchangeRedisCommand.XPENDING;
				case "StreamRange": return StackExchangeRedisCommand.XRANGE;
				case "StreamRead": return StackExchangeRedisCommand.XREAD;
				case "StreamReadGroup": return StackExchangeRedisCommand.XREADGROUP;
				case "StreamTrim": return StackExchangeRedisCommand.XTRIM;
				case "StringAppend": return StackExchangeRedisCommand.APPEND;
				case "StringBitCount": return StackExchangeRedisCommand.BITCOUNT;
				case "StringBitOperation": return StackExchangeRedisCommand.BITOP;
				case "StringBitPosition": return StackExchangeRedisCommand.BITPOS;
				case "StringDecrement": return StackExchangeRedisCommand.DECRBY;
				case "StringGet":
				case "StringGetWithExpiry": return StackExchangeRedisCommand.GET;
				case "StringGetBit": return StackExchangeRedisCommand.GETBIT;
				case "StringGetRange": return StackExchangeRedisCommand.GETRANGE;
				case "StringGetSet": return StackExchangeRedisCommand.GETSET;
				case "StringIncrement": return StackExchangeRedisCommand.INCRBY;
				case "StringLength": return StackExchangeRedisCommand.STRLEN;
				case "StringSet": return StackExchangeRedisCommand.SET;
				case "StringSetBit": return StackExchangeRedisCommand.SETBIT;
				case "StringSetRange": return StackExchangeRedisCommand.SETRANGE;
				// Any other name returns UNKNOWN, including names whose command exists in the enum
				// but has no case above.
				default: return StackExchangeRedisCommand.UNKNOWN;
			}
		}

		/// <summary>
		/// The enum names become the command text through ToString. Only some of the members are
		/// produced by the mapping above.
		/// </summary>
		public enum StackExchangeRedisCommand
		{
			APPEND,
			ASKING,
			AUTH,
			BGREWRITEAOF,
			BGSAVE,
			BITCOUNT,
			BITOP,
			BITPOS,
			BLPOP,
			BRPOP,
			BRPOPLPUSH,
			CLIENT,
			CLUSTER,
			CONFIG,
			DBSIZE,
			DEBUG,
			DECR,
			DECRBY,
			DEL,
			DISCARD,
			DUMP,
			ECHO,
			EVAL,
			EVALSHA,
			EXEC,
			EXISTS,
			EXPIRE,
			EXPIREAT,
			FLUSHALL,
			FLUSHDB,
			GEOADD,
			GEODIST,
			GEOHASH,
			GEOPOS,
			GEORADIUS,
			GEORADIUSBYMEMBER,
			GET,
			GETBIT,
			GETRANGE,
			GETSET,
			HDEL,
			HEXISTS,
			HGET,
			HGETALL,
			HINCRBY,
			HINCRBYFLOAT,
			HKEYS,
			HLEN,
			HMGET,
			HMSET,
			HSCAN,
			HSET,
			HSETNX,
			HVALS,
			INCR,
			INCRBY,
			INCRBYFLOAT,
			INFO,
			KEYS,
			LASTSAVE,
			LINDEX,
			LINSERT,
			LLEN,
			LPOP,
			LPUSH,
			LPUSHX,
			LRANGE,
			LREM,
			LSET,
			LTRIM,
			MGET,
			MIGRATE,
			MONITOR,
			MOVE,
			MSET,
			MSETNX,
			MULTI,
			OBJECT,
			PERSIST,
			PEXPIRE,
			PEXPIREAT,
			PFADD,
			PFCOUNT,
			PFMERGE,
			PING,
			PSETEX,
			PSUBSCRIBE,
			PTTL,
			PUBLISH,
			PUBSUB,
			PUNSUBSCRIBE,
			QUIT,
			RANDOMKEY,
			READONLY,
			READWRITE,
			RENAME,
			RENAMENX,
			RESTORE,
			RPOP,
			RPOPLPUSH,
			RPUSH,
			RPUSHX,
			SADD,
			SAVE,
			SCAN,
			SCARD,
			SCRIPT,
			SDIFF,
			SDIFFSTORE,
			SELECT,
			SENTINEL,
			SET,
			SETBIT,
			SETEX,
			SETNX,
			SETRANGE,
			SHUTDOWN,
			SINTER,
			SINTERSTORE,
			SISMEMBER,
			SLAVEOF,
			SLOWLOG,
			SMEMBERS,
			SMOVE,
			SORT,
			SPOP,
			SRANDMEMBER,
			SREM,
			STRLEN,
			SUBSCRIBE,
			SUNION,
			SUNIONSTORE,
			SSCAN,
			SYNC,
			TIME,
			TTL,
			TYPE,
			UNSUBSCRIBE,
			UNWATCH,
			WATCH,
			XACK,
			XADD,
			XCLAIM,
			XDEL,
			XGROUP,
			XINFO,
			XLEN,
			XPENDING,
			XRANGE,
			XREAD,
			XREADGROUP,
			XREVRANGE,
			XTRIM,
			ZADD,
			ZCARD,
			ZCOUNT,
			ZINCRBY,
			ZINTERSTORE,
			ZLEXCOUNT,
			ZRANGE,
			ZRANGEBYLEX,
			ZRANGEBYSCORE,
			ZRANK,
			ZREM,
			ZREMRANGEBYLEX,
			ZREMRANGEBYRANK,
			ZREMRANGEBYSCORE,
			ZREVRANGE,
			ZREVRANGEBYSCORE,
			ZREVRANK,
			ZSCAN,
			ZSCORE,
			ZUNIONSTORE,
			/// <summary>
			/// The mapping returns UNKNOWN for any name without a case, and Transform exits early
			/// on it, so it never reaches the command text.
			/// </summary>
			UNKNOWN
		}
	}
}
