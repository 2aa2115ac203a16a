/*
 * Registers a distributed lock provider for dependency injection, either from the
 * "ValkeyClient:Lock" configuration section or with LockOptions defaults. Each overload adds a
 * singleton factory that, when first resolved, gets the connection multiplexer from the container.
 * It then builds a Redis synchronization provider on the multiplexer's default database with the
 * lock timings and wraps it so lock names get the key prefix.
 */
using Medallion.Threading;
using Medallion.Threading.Redis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using Elladex.Valkey;
using StackExchange.Redis;

namespace Elladex.DistributedLock;

public static class ServiceCollectionExtensions
{
    private const string SectionName = "ValkeyClient:Lock";

    public static IServiceCollection AddValkeyDistributedLock(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<RedisDistributedSynchronizationOptionsBuilder>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        services.AddValkey(configuration);
        // Makes IOptions<LockOptions> available to other code, but the factory itself uses the
        // snapshot read on the next line.
        services.Configure<LockOptions>(configuration.GetSection(SectionName));

        // Read once at registration; a missing section gives the defaults, such as a 30 s expiry
        // with a 25 s minimum validity.
        var lockOptions = configuration.GetSection(SectionName).Get<LockOptions>() ?? new LockOptions();

        // TryAdd keeps any provider registered earlier, so a second call of either overload leaves
        // the first lock provider in place.
        services.TryAddSingleton<IDistributedLockProvider>(sp =>
        {
            var mux = sp.GetRequiredService<IConnectionMultiplexer>();

            var provider = new RedisDistributedSynchronizationProvider(mux.GetDatabase(), options =>
            {
                options
                    .Expiry(TimeSpan.FromSeconds(lockOptions.ExpirySeconds))
                    .MinValidityTime(TimeSpan.FromSeconds(lockOptions.MinValiditySeconds))
                    .ExtensionCadence(TimeSpan.FromSeconds(lockOptions.ExtensionCadenceSeconds))
                    .BusyWaitSleepTime(
                        TimeSpan.FromMilliseconds(lockOptions.BusyWaitMinMilliseconds),
                        TimeSpan.FromMilliseconds(lockOptions.BusyWaitMaxMilliseconds));

                // Runs after the LockOptions timings are applied, so anything it sets overrides
                // them.
                configure?.Invoke(options);
            });

            // Lock names from this provider carry KeyPrefix.
            return new PrefixedDistributedLockProvider(provider, lockOptions.KeyPrefix);
        });

        return services;
    }

    public static IServiceCollection AddValkeyDistributedLock(
        this IServiceCollection services,
        Action<RedisDistributedSynchronizationOptionsBuilder>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Only defaults apply, so the key prefix is empty; IConnectionMultiplexer must come from
        // another registration, as AddValkey is not called here.
        var lockOptions = new LockOptions();

        services.TryAddSingleton<IDistributedLockProvider>(sp =>
        {
            var mux = sp.GetRequiredService<IConnectionMultiplexer>();

            var provider = new RedisDistributedSynchronizationProvider(mux.GetDatabase(), options =>
            {
                options
                    .Expiry(TimeSpan.FromSeconds(lockOptions.ExpirySeconds))
                    .MinValidityTime(TimeSpan.FromSeconds(lockOptions.MinValiditySeconds))
                    .ExtensionCadence(TimeSpan.FromSeconds(lockOptions.ExtensionCadenceSeconds))
                    .BusyWaitSleepTime(
                        TimeSpan.FromMilliseconds(lockOptions.BusyWaitMinMilliseconds),
                        TimeSpan.FromMilliseconds(lockOptions.BusyWaitMaxMilliseconds));

                configure?.Invoke(options);
            });

            return new PrefixedDistributedLockProvider(provider, lockOptions.KeyPrefix);
        });

        return services;
    }
}
