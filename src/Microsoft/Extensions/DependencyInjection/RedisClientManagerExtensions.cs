/*
 * Registers the Redis services with dependency injection. Each method binds its options type to
 * the configure delegate and adds the implementation as a singleton, so one instance and its
 * connection are shared per container. The cache's delegate is optional, so its options can come
 * from other configuration.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.Distributed;
using Moonlit.RedisClient;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class RedisClientManagerExtensions
    {
        public static IServiceCollection AddRedisClient(this IServiceCollection services, Action<RedisClientOption> configure)
        {
            services.Configure(configure);
            services.AddSingleton<IRedisClient, RedisClient>();
            return services;
        }

        public static IServiceCollection AddRedisDistributedCache(this IServiceCollection services, Action<RedisDistributedCacheOption> configure = null)
        {
            if (configure != null)
            {
                services.Configure(configure);
            }
            services.AddSingleton<IDistributedCache, RedisDistributedCache>();
            return services;
        }
    }
}
