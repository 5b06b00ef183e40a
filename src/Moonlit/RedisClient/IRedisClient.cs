/*
 * The public surface of the Redis client, with most commands in a blocking form and a Task form.
 * The tests resolve it as one shared instance per provider. Disposing the provider disposes the
 * client, and later calls then throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Moonlit.RedisClient
{
    /// <summary>
    /// What AddRedisClient registers. RedisClient is internal, so callers reach Redis through this.
    /// </summary>
    public interface IRedisClient : IDisposable
    {
        void HSet(string key, string field, string value);
        bool HSetNx(string key, string field, string value);
        Task<bool> HSetNxAsync(string key, string field, string value);
        long HIncrBy(string key, string field, int incrBy);
        Task<long> HIncrByAsync(string key, string field, int incrBy);
        void HMSet(string key, params HashItem[] values);
        Task HMSetAsync(string key, params HashItem[] values);
        HashItem[] HMGet(string key, string[] fields);
        Task<HashItem[]> HMGetAsync(string key, string[] fields);
        HashItem[] HGetAll(string key);
        Task<HashItem[]> HGetAllAsync(string key);
        /// <summary>
        /// With no field list this returns every field of the hash, the same as HGetAllAsync.
        /// </summary>
        Task<HashItem[]> HMGetAsync(string key);
        /// <summary>
        /// Keys and values are paired by position, and values past the key count are ignored. Fewer
        /// values than keys throws IndexOutOfRangeException, and none of the keys are written.
        /// </summary>
        void MSet(IEnumerable<string> cacheKey, IEnumerable<string> values);
        /// <summary>
        /// Takes a glob pattern such as prefix:user:* and removes only the keys that match it.
        /// </summary>
        void BatchDelete(string cacheKey);
        bool Exists(string key);
        long Incr(string key);
        Task<long> IncrAsync(string key);
        long IncrBy(string key, long count);
        Task<long> IncrByAsync(string key, long count);
        /// <summary>
        /// A missing key counts as zero, so the first Decr returns -1.
        /// </summary>
        long Decr(string key);
        IEnumerable<string> MGet(IEnumerable<string> cacheKeys);
        string Get(string cacheKey);
        /// <summary>
        /// A null expiry stores the key with no TTL, replacing any TTL set before.
        /// </summary>
        void Set(string cacheKey, string target, TimeSpan? expiry);
        void Expire(string cacheKey, TimeSpan ts);
        void LPush(string cacheKey, string target);
        Task LPushAsync(string cacheKey, string target);
        void ZAdd(string key, double scroe, string value);
        Task ZAddAsync(string key, double scroe, string value);
        void ZRemRangeByScore(string key, double start, double end, bool includeStart = true, bool includeEnd = true);
        Task ZRemRangeByScoreAsync(string key, double start, double end, bool includeStart = true, bool includeEnd = true);
        Task<long> ZCountAsync(string key, double start, double end, bool includeStart = true, bool includeEnd = true);
        long ZCount(string key, double start, double end, bool includeStart = true, bool includeEnd = true);
        /// <summary>
        /// A limit of -1 means no limit, and skip drops that many matches after the order is
        /// applied.
        /// </summary>
        string[] ZRangeByScroe(string key, double start, double end, bool includeStart = true, bool includeEnd = true, bool isAsc = true, int limit = -1, int skip = 0);
        Task<string[]> ZRangeByScroeAsync(string key, double start, double end, bool includeStart = true, bool includeEnd = true, bool isAsc = true, int limit = -1, int skip = 0);
        void LTrim(string cacheKey, long start, long end);
        Task LTrimAsync(string cacheKey, long start, long end);
        string[] LRange(string key, int start, int end);
        Task<string[]> LRangeAsync(string key, int start, int end);
        Task<string> GetAsync(string cacheKey);
        Task<int?> TtlAsync(string cacheKey);
        /// <summary>
        /// Gives the remaining seconds, or null when the key is missing or has no expiry.
        /// </summary>
        int? Ttl(string cacheKey);
        Task SetAsync(string cacheKey, string target, TimeSpan? expiry);
        Task ExpireAsync(string cacheKey, TimeSpan ts);
    }
}
