/*
 * Tests for the IDistributedCache registration, checked through IRedisClient on the same server.
 * They show that values are stored as Base64 strings and that Refresh returns without an error.
 * When several expiry options are given, the sliding expiration wins, then the absolute time, then
 * the time relative to now. Null arguments and a blank connection string are rejected.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Moonlit.RedisClient.Tests
{
    public class RedisDistributedCacheTests : IDisposable
    {
        private readonly ServiceProvider _provider = Redis.Build();
        private readonly IDistributedCache _cache;
        private readonly IRedisClient _redis;

        public RedisDistributedCacheTests()
        {
            _cache = _provider.GetRequiredService<IDistributedCache>();
            _redis = _provider.GetRequiredService<IRedisClient>();
        }

        public void Dispose()
        {
            _provider.Dispose();
        }

        [Fact]
        public async Task StoresBytesAsBase64AndRemoves()
        {
            var p = Redis.Prefix("cache");
            var bytes = Encoding.UTF8.GetBytes("hello");
            _cache.Set(p + "a", bytes, new DistributedCacheEntryOptions());
            // The raw string in Redis is the Base64 text of the bytes, which is why a value that
            // is not Base64 makes Get throw FormatException.
            Assert.Equal(Convert.ToBase64String(bytes), _redis.Get(p + "a"));
            Assert.Equal(bytes, _cache.Get(p + "a"));
            // Options with no expiry set store the key without a TTL.
            Assert.Null(_redis.Ttl(p + "a"));
            _cache.Refresh(p + "a");
            await _cache.RefreshAsync(p + "a");
            _cache.Remove(p + "a");
            Assert.Null(_cache.Get(p + "a"));

            await _cache.SetAsync(p + "b", bytes, new DistributedCacheEntryOptions());
            Assert.Equal(bytes, await _cache.GetAsync(p + "b"));
            await _cache.RemoveAsync(p + "b");
            Assert.Null(await _cache.GetAsync(p + "b"));

            _redis.Set(p + "c", "not base64!", null);
            Assert.Throws<FormatException>(() => _cache.Get(p + "c"));
        }

        [Fact]
        public void ExpiryPrecedence()
        {
            var p = Redis.Prefix("expiry");
            var bytes = new byte[] { 1 };
            _cache.Set(p + "sliding", bytes, new DistributedCacheEntryOptions
            {
                SlidingExpiration = TimeSpan.FromSeconds(100),
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(500),
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(900)
            });
            _cache.Set(p + "absolute", bytes, new DistributedCacheEntryOptions
            {
                AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(500),
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(900)
            });
            _cache.Set(p + "relative", bytes, new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(900) });
            // Each key's TTL comes from the highest-ranking option set on it: 100 from sliding,
            // 500 from absolute, and 900 from the relative time. The ranges allow two seconds to
            // pass.
            Assert.InRange(_redis.Ttl(p + "sliding").Value, 98, 100);
            Assert.InRange(_redis.Ttl(p + "absolute").Value, 498, 500);
            Assert.InRange(_redis.Ttl(p + "relative").Value, 898, 900);
        }

        [Fact]
        public async Task NullKeyOrValueThrows()
        {
            var options = new DistributedCacheEntryOptions();
            Assert.Throws<ArgumentNullException>(() => _cache.Set(Redis.Prefix("null") + "k", null, options));
            await Assert.ThrowsAsync<ArgumentNullException>(() => _cache.SetAsync(null, new byte[] { 1 }, options));
        }

        [Fact]
        public void BlankConnectionStringThrowsWhenResolved()
        {
            // Build passes the blank string only to the cache registration, so only resolving the
            // cache is expected to throw.
            using (var provider = Redis.Build(" "))
            {
                Assert.Throws<MoonlitFaultException>(() => provider.GetRequiredService<IDistributedCache>());
            }
        }
    }
}
