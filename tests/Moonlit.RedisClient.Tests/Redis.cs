using System;
using Microsoft.Extensions.DependencyInjection;

namespace Moonlit.RedisClient.Tests
{
    /// <summary>
    /// Builds the container as a user does, against the server in REDIS_CONNECTION_STRING
    /// (default localhost:6379).
    /// </summary>
    internal static class Redis
    {
        public static string ConnectionString => Environment.GetEnvironmentVariable("REDIS_CONNECTION_STRING") ?? "localhost:6379";

        public static ServiceProvider Build(string connectionString = null)
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddRedisClient(o => o.ConnectionString = ConnectionString);
            services.AddRedisDistributedCache(o => o.ConnectionString = connectionString ?? ConnectionString);
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// A key prefix of the test's own, so tests don't meet.
        /// </summary>
        public static string Prefix(string name) => $"test:{name}:{Guid.NewGuid():N}:";
    }
}
