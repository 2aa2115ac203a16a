using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using StackExchange.Redis;

namespace Elladex.Valkey;

public static class ValkeyServiceCollectionExtensions
{
    private const string ConnectionStringKey = "ValkeyClient:ConnectionString";

    /// <summary>
    /// Registers one IConnectionMultiplexer for the server named by ValkeyClient:ConnectionString, a
    /// StackExchange.Redis configuration string such as "localhost:6379"; it connects on first use.
    /// </summary>
    public static IServiceCollection AddValkey(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        services.TryAddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(
            configuration[ConnectionStringKey]
                ?? throw new InvalidOperationException($"{ConnectionStringKey} is not set.")));

        return services;
    }
}
