/*
 * Implements IDistributedCache over its own Redis connection. Each byte array is stored as a
 * Base64 string under its key, with a TTL worked out from the entry options. Reads decode that
 * string back into bytes and return null for a missing key. Sliding expiration is applied only
 * once, at write time, so Refresh and RefreshAsync do nothing and reads do not extend an entry's
 * life. Remove works by setting the key's expiry to zero.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using Moonlit;
using Moonlit.Utility;

namespace Moonlit.RedisClient
{
    internal class RedisDistributedCache : IDistributedCache, IDisposable
    {
        private ConnectionMultiplexer _multiplexer;

        /// <summary>
        /// Throws a MoonlitFaultException when the connection string is blank, then connects
        /// synchronously using the options read once.
        /// </summary>
        public RedisDistributedCache(IOptionsMonitor<RedisDistributedCacheOption> options, ILogger<RedisDistributedCache> logger)
        {
            if (string.IsNullOrWhiteSpace(options.CurrentValue.ConnectionString))
            {
                throw new MoonlitFaultException("RedisDistributedCache 连接字符串不能为空");
            }
            _multiplexer = ConnectionMultiplexer.Connect(options.CurrentValue.ConnectionString);
        }

        public async Task<byte[]> GetAsync(string key, CancellationToken token = default(CancellationToken))
        {
            var value = await GetDatabase().StringGetAsync(key).AnyContext();
            if (!value.HasValue)
            {
                return null;
            }
            // Expects Base64 text as written by SetAsync; any other stored content makes
            // FromBase64String throw a FormatException.
            return Convert.FromBase64String(value);
        }

        public byte[] Get(string key)
        {
            var value = GetDatabase().StringGet(key);
            if (value.HasValue)
            {
                return Convert.FromBase64String(value);
            }
            return null;
        }
        IDatabase GetDatabase()
        {
            return _multiplexer.GetDatabase();
        }

        public void Remove(string key)
        {
            GetDatabase().KeyExpire(key, TimeSpan.Zero);
        }

        public async Task RemoveAsync(string key, CancellationToken token = default(CancellationToken))
        {
            await GetDatabase().KeyExpireAsync(key, TimeSpan.Zero).AnyContext();
        }

        public void Set(string key, byte[] value, DistributedCacheEntryOptions options)
        {
            // Blocks on the async write so that both paths share one argument check and one expiry
            // calculation.
            this.SetAsync(key, value, options).GetAwaiter().GetResult();
        }

        public async Task SetAsync(string key, byte[] value, DistributedCacheEntryOptions options, CancellationToken token = default(CancellationToken))
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Value and expiry go in one command, so the key never exists without its TTL.
            await GetDatabase().StringSetAsync(key, Convert.ToBase64String(value), GetExpiration(options)).AnyContext();
        }

        /// <summary>
        /// Example: sliding 10 minutes with AbsoluteExpirationRelativeToNow 5 minutes gives 5
        /// minutes; sliding alone gives the sliding span, because a null absolute never compares as
        /// less; no options at all give null, meaning no TTL.
        /// </summary>
        private TimeSpan? GetExpiration(DistributedCacheEntryOptions options)
        {
            // Sliding expiration wins over both absolute settings unless they end sooner, and is
            // applied once as a fixed TTL at write time.
            if (options.SlidingExpiration != null)
            {
                // Recurses with sliding left out, so only the absolute branches are evaluated.
                var absolute = GetExpiration(new DistributedCacheEntryOptions { AbsoluteExpiration = options.AbsoluteExpiration, AbsoluteExpirationRelativeToNow = options.AbsoluteExpirationRelativeToNow });
                return absolute < options.SlidingExpiration ? absolute : options.SlidingExpiration;
            }
            else if (options.AbsoluteExpiration != null)
            {
                // Converts the absolute time into a span from now in UTC, so an entry due in 30
                // minutes gets a 30-minute TTL.
                return options.AbsoluteExpiration.Value.ToUniversalTime().DateTime - DateTime.Now.ToUniversalTime();
            }
            else if (options.AbsoluteExpirationRelativeToNow != null)
            {
                return options.AbsoluteExpirationRelativeToNow;
            }
            else
            {
                return null;
            }
        }

        public void Refresh(string key)
        {

        }

        public Task RefreshAsync(string key, CancellationToken token = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _multiplexer?.Dispose();
        }
    }
    /// <summary>
    /// Options bound by AddRedisDistributedCache; the constructor rejects a blank ConnectionString.
    /// </summary>
    public class RedisDistributedCacheOption
    {
        public string ConnectionString { get; set; }
    }
}
