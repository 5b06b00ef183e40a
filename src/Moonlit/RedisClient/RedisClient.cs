/*
 * Wraps one StackExchange.Redis connection behind IRedisClient, turning string, hash, list and
 * sorted-set calls into commands on the default database and converting Redis values back into
 * strings, numbers and arrays. The connection is opened in the constructor, so the options'
 * connection string must be set before the client is first resolved. Every operation goes through
 * GetDatabase on the shared Multiplexer, and Dispose closes that connection. The sorted-set
 * methods turn their two include flags into an Exclude mask, and the multi-value reads return null
 * for missing entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Moonlit.Utility;
using StackExchange.Redis;
using Moonlit;

namespace Moonlit.RedisClient
{
    internal class RedisClient : IRedisClient
    {
        ILogger _logger;
        /// <summary>
        /// Connects immediately and synchronously using CurrentValue, read only once, so a later
        /// change to the options does not reconnect this instance.
        /// </summary>
        public RedisClient(IOptionsMonitor<RedisClientOption> options, ILogger<RedisClient> logger)
            : this(ConnectionMultiplexer.Connect(options.CurrentValue.ConnectionString), logger)
        {
        }
        /// <summary>
        /// Takes ownership of the given multiplexer, which Dispose and the finalizer both dispose.
        /// </summary>
        public RedisClient(ConnectionMultiplexer multiplexer, ILogger<RedisClient> logger)
        {
            Multiplexer = multiplexer;
            _logger = logger;
        }

        public void HSet(string key, string field, string value)
        {
            GetDatabase().HashSet(key, field, value);
        }

        /// <summary>
        /// Writes the field only when it is absent; returns false and leaves the stored value
        /// unchanged when the field already exists.
        /// </summary>
        public bool HSetNx(string key, string field, string value)
        {
            return GetDatabase().HashSet(key, field, value, When.NotExists);
        }

        public Task<bool> HSetNxAsync(string key, string field, string value)
        {
            return GetDatabase().HashSetAsync(key, field, value, When.NotExists);
        }

        /// <summary>
        /// Redis treats a missing hash or field as 0, so the first call with incrBy 3 returns 3,
        /// and a negative incrBy decrements.
        /// </summary>
        public long HIncrBy(string key, string field, int incrBy)
        {
            return GetDatabase().HashIncrement(key, field, incrBy);
        }

        public Task<long> HIncrByAsync(string key, string field, int incrBy)
        {
            return GetDatabase().HashIncrementAsync(key, field, incrBy);
        }

        /// <summary>
        /// Sends all fields in one command, with each HashItem becoming one HashEntry.
        /// </summary>
        public void HMSet(string key, params HashItem[] values)
        {
            GetDatabase().HashSet(key, values.Select(x => new HashEntry(x.Field, x.Value)).ToArray());
        }

        public async Task HMSetAsync(string key, params HashItem[] values)
        {
            await GetDatabase().HashSetAsync(key, values.Select(x => new HashEntry(x.Field, x.Value)).ToArray()).AnyContext();
        }

        public HashItem[] HMGet(string key, string[] fields)
        {
            // One item per field asked for, in that order, with a null Value where the hash lacks it.
            return GetDatabase().HashGet(key, fields.Select(x => (RedisValue)x).ToArray()).Select((x, idx) => new HashItem(fields[idx], x.HasValue ? x.ToString() : default(string))).ToArray();
        }

        public async Task<HashItem[]> HMGetAsync(string key, string[] fields)
        {
            // Same shape as HMGet: results are matched to fields by position, so fields "a" and
            // "b" with only b stored give a null Value for a and b's value for b.
            return (await GetDatabase().HashGetAsync(key, fields.Select(x => (RedisValue)x).ToArray())).Select((x, idx) => new HashItem(fields[idx], x.HasValue ? x.ToString() : default(string))).ToArray();
        }

        public HashItem[] HGetAll(string key)
        {
            // Returns every field of the hash; a missing key yields an empty array.
            return GetDatabase().HashGetAll(key).Select(x => new HashItem(x.Name.ToString(), x.Value.ToString())).ToArray();
        }

        public async Task<HashItem[]> HGetAllAsync(string key)
        {
            return (await GetDatabase().HashGetAllAsync(key)).Select(x => new HashItem(x.Name.ToString(), x.Value.ToString())).ToArray();
        }

        /// <summary>
        /// Without a field list this overload returns the whole hash, the same as HGetAllAsync.
        /// </summary>
        public async Task<HashItem[]> HMGetAsync(string key)
        {
            return (await GetDatabase().HashGetAllAsync(key).AnyContext()).Select(x => new HashItem(x.Name.ToString(), x.Value.ToString())).ToArray();
        }

        /// <summary>
        /// Pairs keys with values by position and writes them all in one multi-set command; values
        /// beyond the number of keys are ignored.
        /// </summary>
        public void MSet(IEnumerable<string> cacheKey, IEnumerable<string> values)
        {
            var cacheKeyArray = cacheKey.ToArray();
            var valueArray = values.ToArray();
            // Returns early on an empty key list so no empty command is sent.
            if (cacheKeyArray.Length == 0)
            {
                return;
            }
            var keyValues = cacheKeyArray.Select((x, idx) => new KeyValuePair<RedisKey, RedisValue>(x, valueArray[idx])).ToArray();
            GetDatabase().StringSet(keyValues);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        ~RedisClient()
        {
            Dispose(false);
        }

        /// <summary>
        /// Called with true from Dispose and with false from the finalizer; both paths dispose the
        /// multiplexer, but only the explicit path suppresses finalization, so the finalizer does
        /// not run again afterwards.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
            Multiplexer.Dispose();
        }

        IDatabase GetDatabase()
        {
            return Multiplexer.GetDatabase();
        }

        /// <summary>
        /// Deletes every key matching the pattern in cacheKey, for example "user:*", inside one Lua
        /// script that runs KEYS and then DEL on each returned name; a pattern with no matches
        /// deletes nothing.
        /// </summary>
        public void BatchDelete(string cacheKey)
        {
            try
            {
                var db = GetDatabase();
                var sh = "for i, name in ipairs(redis.call('KEYS', ARGV[1])) do redis.call('DEL', name); end";
                db.ScriptEvaluate(sh, null, new RedisValue[] { cacheKey });

            }
            catch (Exception dbEx) when (dbEx.Message.Contains("Wrong number of args calling Redis command From Lua script"))
            {
                //版本 不同的兼容
            }
            catch (Exception ex)
            {
                // Other failures are logged and not rethrown, so a caller sees the same return
                // whether or not the delete happened.
                _logger.LogError(ex, "BatchDelete ");
            }
        }

        public bool Exists(string key)
        {
            return GetDatabase().KeyExists(key);
        }

        /// <summary>
        /// A missing key starts at 0, so the first Incr returns 1; a stored value that is not an
        /// integer makes Redis reject the command.
        /// </summary>
        public long Incr(string key)
        {
            return GetDatabase().StringIncrement(key, 1);
        }

        public Task<long> IncrAsync(string key)
        {
            return GetDatabase().StringIncrementAsync(key, 1);
        }

        public long IncrBy(string key, long count)
        {
            return GetDatabase().StringIncrement(key, count);
        }

        public Task<long> IncrByAsync(string key, long count)
        {
            return GetDatabase().StringIncrementAsync(key, count);
        }

        public long Decr(string key)
        {
            return GetDatabase().StringDecrement(key, 1);
        }

        /// <summary>
        /// Fetches all keys in one round trip; the results follow the input order, with null for
        /// each missing key.
        /// </summary>
        public IEnumerable<string> MGet(IEnumerable<string> cacheKeys)
        {
            var redisKeys = cacheKeys.Select(cacheKey => (RedisKey)cacheKey).ToArray();
            return GetDatabase().StringGet(redisKeys).Select(x => x.HasValue ? x.ToString() : default(string)).ToArray();
        }
        /// <summary>
        /// The single connection that every command in this class goes through via GetDatabase,
        /// which uses the default database.
        /// </summary>
        ConnectionMultiplexer Multiplexer { get; }


        /// <summary>
        /// An absent key converts to a null string.
        /// </summary>
        public string Get(string cacheKey)
        {
            return GetDatabase().StringGet(cacheKey);
        }

        /// <summary>
        /// A null expiry stores the value with no TTL.
        /// </summary>
        public void Set(string cacheKey, string target, TimeSpan? expiry)
        {
            GetDatabase().StringSet(cacheKey, target, expiry);
        }

        public void Expire(string cacheKey, TimeSpan ts)
        {
            GetDatabase().KeyExpire(cacheKey, ts);
        }

        /// <summary>
        /// Pushes onto the head, so the newest item is at index 0 in LRange.
        /// </summary>
        public void LPush(string cacheKey, string target)
        {
            GetDatabase().ListLeftPush(cacheKey, target);
        }

        public async Task LPushAsync(string cacheKey, string target)
        {
            await GetDatabase().ListLeftPushAsync(cacheKey, target);
        }

        /// <summary>
        /// The library call takes the member first and scroe second as its score; adding a member
        /// that already exists updates its score.
        /// </summary>
        public void ZAdd(string key, double scroe, string value)
        {
            GetDatabase().SortedSetAdd(key, value, scroe);
        }

        public async Task ZAddAsync(string key, double scroe, string value)
        {
            await GetDatabase().SortedSetAddAsync(key, value, scroe);
        }

        /// <summary>
        /// Both bounds are inclusive by default; includeStart false adds Exclude.Start, so start 1
        /// and end 5 remove scores in (1, 5].
        /// </summary>
        public void ZRemRangeByScore(string key, double start, double end, bool includeStart = true, bool includeEnd = true)
        {
            var db = GetDatabase();
            Exclude exclude = Exclude.None;
            if (!includeEnd)
            {
                exclude = exclude | Exclude.Stop;
            }
            if (!includeStart)
            {
                exclude = exclude | Exclude.Start;
            }
            db.SortedSetRemoveRangeByScore(key, start, end, exclude);

        }

        public async Task ZRemRangeByScoreAsync(string key, double start, double end, bool includeStart = true, bool includeEnd = true)
        {
            var db = GetDatabase();
            Exclude exclude = Exclude.None;
            if (!includeEnd)
            {
                exclude = exclude | Exclude.Stop;
            }
            if (!includeStart)
            {
                exclude = exclude | Exclude.Start;
            }
            await db.SortedSetRemoveRangeByScoreAsync(key, start, end, exclude);
        }

        /// <summary>
        /// Counts members whose score lies in the range, using the same Exclude mapping as
        /// ZRemRangeByScore.
        /// </summary>
        public async Task<long> ZCountAsync(string key, double start, double end, bool includeStart = true, bool includeEnd = true)
        {
            var db = GetDatabase();
            Exclude exclude = Exclude.None;
            if (!includeEnd)
            {
                exclude = exclude | Exclude.Stop;
            }

            if (!includeStart)
            {
                exclude = exclude | Exclude.Start;
            }
            return await db.SortedSetLengthAsync(key, start, end, exclude);
        }

        public long ZCount(string key, double start, double end, bool includeStart = true, bool includeEnd = true)
        {
            var db = GetDatabase();
            Exclude exclude = Exclude.None;
            if (!includeEnd)
            {
                exclude = exclude | Exclude.Stop;
            }

            if (!includeStart)
            {
                exclude = exclude | Exclude.Start;
            }
            return db.SortedSetLength(key, start, end, exclude);
        }

        /// <summary>
        /// isAsc picks ascending or descending score order; skip members are passed over first, and
        /// the default limit of -1 returns all remaining matches.
        /// </summary>
        public string[] ZRangeByScroe(string key, double start, double end, bool includeStart = true, bool includeEnd = true, bool isAsc = true, int limit = -1, int skip = 0)
        {
            var db = GetDatabase();
            Exclude exclude = Exclude.None;
            if (!includeEnd)
            {
                exclude = exclude | Exclude.Stop;
            }

            if (!includeStart)
            {
                exclude = exclude | Exclude.Start;
            }
            var order = isAsc ? Order.Ascending : Order.Descending;

            return db.SortedSetRangeByScore(key, start, end, exclude, order, skip, limit).Select(x => x.ToString()).ToArray();

        }

        public async Task<string[]> ZRangeByScroeAsync(string key, double start, double end, bool includeStart = true, bool includeEnd = true, bool isAsc = true, int limit = -1, int skip = 0)
        {
            var db = GetDatabase();
            Exclude exclude = Exclude.None;
            if (!includeEnd)
            {
                exclude = exclude | Exclude.Stop;
            }

            if (!includeStart)
            {
                exclude = exclude | Exclude.Start;
            }
            var order = isAsc ? Order.Ascending : Order.Descending;

            return (await db.SortedSetRangeByScoreAsync(key, start, end, exclude, order, skip, limit)).Select(x => x.ToString()).ToArray();
        }

        /// <summary>
        /// Keeps only the elements from start to end inclusive and deletes the rest; negative
        /// offsets count from the tail, so 0 and 99 keep the first hundred.
        /// </summary>
        public void LTrim(string cacheKey, long start, long end)
        {
            GetDatabase().ListTrim(cacheKey, start, end);
        }

        public async Task LTrimAsync(string cacheKey, long start, long end)
        {
            await GetDatabase().ListTrimAsync(cacheKey, start, end);
        }

        /// <summary>
        /// 返回列表 key 中指定区间内的元素，区间以偏移量 START 和 END 指定。
        /// 其中 0 表示列表的第一个元素， 1 表示列表的第二个元素
        /// </summary>
        public string[] LRange(string key, int start, int end)
        {
            // Negative offsets count from the end of the list, so 0 and -1 return the whole list;
            // a missing key gives an empty array.
            return GetDatabase().ListRange(key, start, end).Select(x => x.HasValue ? x.ToString() : default(string)).ToArray();
        }

        public async Task<string[]> LRangeAsync(string key, int start, int end)
        {

            return (await GetDatabase().ListRangeAsync(key, start, end)).Select(x => x.HasValue ? x.ToString() : default(string)).ToArray();
        }

        public async Task<string> GetAsync(string cacheKey)
        {
            return await GetDatabase().StringGetAsync(cacheKey);
        }

        /// <summary>
        /// Returns null when the key has no TTL or does not exist; otherwise the seconds are
        /// rounded to the nearest whole number, so 59.6 seconds becomes 60.
        /// </summary>
        public async Task<int?> TtlAsync(string cacheKey)
        {
            var ts = await GetDatabase().KeyTimeToLiveAsync(cacheKey);
            if (!ts.HasValue)
            {
                return null;
            }
            return Convert.ToInt32(ts.Value.TotalSeconds);
        }

        public int? Ttl(string cacheKey)
        {
            var ts = GetDatabase().KeyTimeToLive(cacheKey);
            if (!ts.HasValue)
            {
                return null;
            }
            return Convert.ToInt32(ts.Value.TotalSeconds);
        }

        public async Task SetAsync(string cacheKey, string target, TimeSpan? expiry)
        {
            await GetDatabase().StringSetAsync(cacheKey, target, expiry);
        }

        public async Task ExpireAsync(string cacheKey, TimeSpan ts)
        {
            await GetDatabase().KeyExpireAsync(cacheKey, ts);
        }
    }

    /// <summary>
    /// Options bound by AddRedisClient; ConnectionString is read only once, in the constructor.
    /// </summary>
    public class RedisClientOption
    {
        public string ConnectionString { get; set; }
    }

}
