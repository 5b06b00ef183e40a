/*
 * Integration tests that run every IRedisClient command against a live server. Each test builds
 * its own provider and uses a unique key prefix, so tests can run side by side without meeting.
 * They pin down edge behaviour a maintainer must keep: null results for missing keys, positional
 * pairing in MSet and HMGet, inclusive and exclusive score bounds, and skip and limit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Moonlit.RedisClient.Tests
{
    public class RedisClientTests : IDisposable
    {
        /// <summary>
        /// A new provider is built for each test instance, so every test gets its own client and
        /// connection.
        /// </summary>
        private readonly ServiceProvider _provider = Redis.Build();
        private readonly IRedisClient _redis;

        public RedisClientTests()
        {
            _redis = _provider.GetRequiredService<IRedisClient>();
        }

        public void Dispose()
        {
            _provider.Dispose();
        }

        [Fact]
        public void RegistersOneSharedClientAndDisposingTheProviderClosesIt()
        {
            var key = Redis.Prefix("connect") + "k";
            Assert.Same(_redis, _provider.GetRequiredService<IRedisClient>());
            _redis.Set(key, "v", null);
            Assert.Equal("v", _redis.Get(key));

            // Disposing the provider also disposes the singleton client, which is why the next Get
            // throws. The class's own Dispose later runs on an already-disposed provider.
            _provider.Dispose();
            Assert.Throws<ObjectDisposedException>(() => _redis.Get(key));
            // BatchDelete logs its errors instead of throwing them.
            _redis.BatchDelete(key);
        }

        [Fact]
        public async Task StringsAndKeys()
        {
            var p = Redis.Prefix("strings");
            Assert.Null(_redis.Get(p + "missing"));
            Assert.Null(_redis.Ttl(p + "missing"));
            Assert.False(_redis.Exists(p + "missing"));

            _redis.Set(p + "a", "1", TimeSpan.FromSeconds(100));
            Assert.Equal("1", _redis.Get(p + "a"));
            // The range allows up to two seconds to pass between Set and Ttl.
            Assert.InRange(_redis.Ttl(p + "a").Value, 98, 100);
            _redis.Set(p + "a", "2", null);
            // Setting the key again with a null expiry removes the 100 second TTL set earlier.
            Assert.Null(_redis.Ttl(p + "a"));
            Assert.True(_redis.Exists(p + "a"));
            _redis.Expire(p + "a", TimeSpan.FromSeconds(50));
            Assert.InRange(_redis.Ttl(p + "a").Value, 48, 50);

            await _redis.SetAsync(p + "b", "3", TimeSpan.FromSeconds(30));
            Assert.Equal("3", await _redis.GetAsync(p + "b"));
            await _redis.ExpireAsync(p + "b", TimeSpan.FromSeconds(20));
            Assert.InRange((await _redis.TtlAsync(p + "b")).Value, 18, 20);
            Assert.Null(await _redis.TtlAsync(p + "missing"));
        }

        [Fact]
        public async Task Counters()
        {
            var p = Redis.Prefix("counters");
            Assert.Equal(1, _redis.Incr(p + "a"));
            Assert.Equal(2, await _redis.IncrAsync(p + "a"));
            Assert.Equal(12, _redis.IncrBy(p + "a", 10));
            // The counter goes 1, 2, 12, and a negative step of 5 takes it down to 7.
            Assert.Equal(7, await _redis.IncrByAsync(p + "a", -5));
            Assert.Equal(-1, _redis.Decr(p + "b"));
        }

        [Fact]
        public void MSetAndMGetMatchKeysByPosition()
        {
            var p = Redis.Prefix("mset");
            _redis.MSet(new[] { p + "a", p + "b" }, new[] { "1", "2", "ignored" });
            // Results follow the order of the requested keys, with null in the place of the
            // missing key.
            Assert.Equal(new[] { "2", null, "1" }, _redis.MGet(new[] { p + "b", p + "missing", p + "a" }));

            _redis.MSet(new string[0], new string[0]);
            // After the throw, key c must still be absent, which shows the length check runs
            // before anything is written.
            Assert.Throws<IndexOutOfRangeException>(() => _redis.MSet(new[] { p + "c", p + "d" }, new[] { "1" }));
            Assert.False(_redis.Exists(p + "c"));
        }

        [Fact]
        public async Task Hashes()
        {
            var key = Redis.Prefix("hash") + "h";
            _redis.HSet(key, "a", "1");
            Assert.True(_redis.HSetNx(key, "b", "2"));
            Assert.False(_redis.HSetNx(key, "a", "other"));
            Assert.False(await _redis.HSetNxAsync(key, "b", "other"));
            Assert.Equal(5, _redis.HIncrBy(key, "n", 5));
            Assert.Equal(8, await _redis.HIncrByAsync(key, "n", 3));
            _redis.HMSet(key, new HashItem("c", "3"));
            await _redis.HMSetAsync(key, new HashItem("d", "4"));

            // Each item keeps the requested field name even when the field is missing, and its
            // Value is then null.
            var some = _redis.HMGet(key, new[] { "c", "missing", "a" });
            Assert.Equal(new[] { "c", "missing", "a" }, some.Select(x => x.Field));
            Assert.Equal(new[] { "3", null, "1" }, some.Select(x => x.Value));
            var someAsync = await _redis.HMGetAsync(key, new[] { "b" });
            Assert.Equal("b=2", Join(someAsync));

            var all = "a=1,b=2,c=3,d=4,n=8";
            Assert.Equal(all, Join(_redis.HGetAll(key)));
            Assert.Equal(all, Join(await _redis.HGetAllAsync(key)));
            Assert.Equal(all, Join(await _redis.HMGetAsync(key)));
        }

        private static string Join(HashItem[] items)
        {
            // Sorting by field makes the text independent of the order in which the server returns
            // hash fields.
            return string.Join(",", items.OrderBy(x => x.Field).Select(x => $"{x.Field}={x.Value}"));
        }

        [Fact]
        public async Task Lists()
        {
            var key = Redis.Prefix("list") + "l";
            _redis.LPush(key, "a");
            _redis.LPush(key, "b");
            await _redis.LPushAsync(key, "c");
            await _redis.LPushAsync(key, "d");
            // LPush adds at the head, so the last value pushed comes first.
            Assert.Equal(new[] { "d", "c", "b", "a" }, _redis.LRange(key, 0, -1));
            // A negative end counts from the tail: in d,c,b,a, -2 is b, so indexes 1 to -2 give
            // c,b.
            Assert.Equal(new[] { "c", "b" }, await _redis.LRangeAsync(key, 1, -2));
            _redis.LTrim(key, 0, 2);
            Assert.Equal(new[] { "d", "c", "b" }, _redis.LRange(key, 0, -1));
            await _redis.LTrimAsync(key, 1, 1);
            Assert.Equal(new[] { "c" }, _redis.LRange(key, 0, -1));
        }

        [Fact]
        public async Task SortedSets()
        {
            var key = Redis.Prefix("zset") + "z";
            for (var i = 1; i <= 3; i++)
            {
                _redis.ZAdd(key, i, "m" + i);
            }
            await _redis.ZAddAsync(key, 4, "m4");
            Assert.Equal(4, _redis.ZCount(key, 1, 4));
            // The bounds are inclusive by default, so scores 2 to 4 match m2, m3 and m4.
            Assert.Equal(3, await _redis.ZCountAsync(key, 2, 4));
            Assert.Equal(new[] { "m2", "m3" }, _redis.ZRangeByScroe(key, 2, 3));
            Assert.Equal(new[] { "m4", "m3" }, await _redis.ZRangeByScroeAsync(key, 1, 4, isAsc: false, limit: 2));
            _redis.ZRemRangeByScore(key, 1, 1);
            await _redis.ZRemRangeByScoreAsync(key, 4, 4);
            Assert.Equal(new[] { "m2", "m3" }, _redis.ZRangeByScroe(key, 0, 10));
        }

        [Fact]
        public async Task SortedSetFlagsOrderSkipAndLimit()
        {
            var key = Redis.Prefix("zrules") + "z";
            for (var i = 1; i <= 5; i++)
            {
                _redis.ZAdd(key, i, "m" + i);
            }
            // Excluding both ends of 1 to 5 leaves scores 2, 3 and 4.
            Assert.Equal(new[] { "m2", "m3", "m4" }, _redis.ZRangeByScroe(key, 1, 5, includeStart: false, includeEnd: false));
            Assert.Equal(new[] { "m5", "m4" }, _redis.ZRangeByScroe(key, 3, 5, includeStart: false, isAsc: false));
            // In descending order m5 is skipped, and the limit of 2 then keeps m4 and m3.
            Assert.Equal(new[] { "m4", "m3" }, _redis.ZRangeByScroe(key, 1, 5, isAsc: false, limit: 2, skip: 1));
            Assert.Equal(new[] { "m3", "m4", "m5" }, _redis.ZRangeByScroe(key, 1, 5, limit: -1, skip: 2));
            Assert.Equal(3, _redis.ZCount(key, 1, 5, includeStart: false, includeEnd: false));
            // Excluding the end of 1 to 4 leaves only scores 1, 2 and 3.
            Assert.Equal(3, await _redis.ZCountAsync(key, 1, 4, includeEnd: false));

            // This removes scores in (1,2], which is only m2. The next line removes [4,5), which
            // is only m4.
            _redis.ZRemRangeByScore(key, 1, 2, includeStart: false);
            await _redis.ZRemRangeByScoreAsync(key, 4, 5, includeEnd: false);
            Assert.Equal(new[] { "m1", "m3", "m5" }, _redis.ZRangeByScroe(key, 0, 10));
        }

        [Fact]
        public void BatchDeleteRemovesOnlyMatchingKeys()
        {
            var p = Redis.Prefix("batch");
            _redis.Set(p + "user:1", "a", null);
            _redis.Set(p + "user:2", "b", null);
            _redis.Set(p + "order:1", "c", null);
            _redis.BatchDelete(p + "user:*");
            Assert.False(_redis.Exists(p + "user:1"));
            Assert.False(_redis.Exists(p + "user:2"));
            Assert.True(_redis.Exists(p + "order:1"));
        }
    }
}
