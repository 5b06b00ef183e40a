/*
 * Resolves the Redis client and the distributed cache from one container, with both pointed at the
 * same server. It runs string, counter, hash and sorted-set commands through the client and prints
 * each result. A pattern delete then clears those keys, and a byte value goes through the cache
 * and is removed. The provider is disposed at the end of the using block, and that also disposes
 * the client it created.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Moonlit.RedisClient;

namespace Example
{
    /// <summary>
    /// Registers both services against the Redis server named on the command line
    /// (default localhost:6379), runs a few jobs and prints what comes back.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var connectionString = args.Length > 0 ? args[0] : "localhost:6379";
            var services = new ServiceCollection();
            services.AddLogging();
            // Each registration gets its own options callback, so the client and the cache only
            // share a server because both are given the same string.
            services.AddRedisClient(o => o.ConnectionString = connectionString);
            services.AddRedisDistributedCache(o => o.ConnectionString = connectionString);

            using (var provider = services.BuildServiceProvider())
            {
                var redis = provider.GetRequiredService<IRedisClient>();

                // The key expires after one minute, so the Ttl printed next is at most 60 seconds.
                redis.Set("example:greeting", "hello", TimeSpan.FromMinutes(1));
                Console.WriteLine($"Get example:greeting = {redis.Get("example:greeting")}, ttl {redis.Ttl("example:greeting")} s");

                redis.Incr("example:counter");
                // Incr on a missing key starts from zero, so on a fresh server the counter is 1
                // here and this prints 6.
                Console.WriteLine($"IncrBy example:counter 5 = {redis.IncrBy("example:counter", 5)}");

                redis.HMSet("example:user", new HashItem("name", "Ada"), new HashItem("lang", "C#"));
                var fields = redis.HMGet("example:user", new[] { "name", "lang" });
                Console.WriteLine("HMGet example:user = " + string.Join(", ", fields.Select(x => $"{x.Field}={x.Value}")));

                redis.ZAdd("example:scores", 1, "one");
                redis.ZAdd("example:scores", 2, "two");
                redis.ZAdd("example:scores", 3, "three");
                // Passing isAsc false returns the highest score first, so this prints three, two,
                // one.
                Console.WriteLine("ZRangeByScroe example:scores 1..3 desc = " + string.Join(", ", redis.ZRangeByScroe("example:scores", 1, 3, isAsc: false)));

                // The glob matches every key written above, including example:user and
                // example:scores, so Exists on the counter prints False.
                redis.BatchDelete("example:*");
                Console.WriteLine($"After BatchDelete(\"example:*\"), example:counter exists = {redis.Exists("example:counter")}");

                var cache = provider.GetRequiredService<IDistributedCache>();
                // The cache stores the bytes as a Base64 string, and the sliding expiration
                // becomes the key's TTL.
                cache.Set("example:cache", Encoding.UTF8.GetBytes("cached bytes"), new DistributedCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(5) });
                Console.WriteLine($"Cache get example:cache = {Encoding.UTF8.GetString(cache.Get("example:cache"))}");
                cache.Remove("example:cache");
                Console.WriteLine($"After Remove, cache get is null = {cache.Get("example:cache") == null}");
            }
        }
    }
}
