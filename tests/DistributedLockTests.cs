/*
 * Integration tests for the lock registration, run against a live local server. Config turns short
 * lock settings into ValkeyClient:Lock:* entries and always adds the connection string. Build
 * registers the lock with those settings and an optional options delegate. HeldSeconds acquires a
 * uniquely named lock and reads its key's TTL while it is held, so the expiry and prefix that were
 * actually applied can be asserted. Other tests cover release, duplicate registration, the
 * parameterless overload and null arguments.
 */
using Elladex.Valkey;
using Medallion.Threading;
using Medallion.Threading.Redis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using Xunit;

namespace Elladex.DistributedLock.Tests;

// Runs against the server at localhost:6379, which .ci/run starts.
public class DistributedLockTests
{
    /// <summary>
    /// For example, ("KeyPrefix", "app:") becomes ValkeyClient:Lock:KeyPrefix = app:.
    /// </summary>
    private static IConfiguration Config(params (string Key, string Value)[] lockSettings) =>
        new ConfigurationBuilder().AddInMemoryCollection(lockSettings
            .Select(s => KeyValuePair.Create<string, string?>("ValkeyClient:Lock:" + s.Key, s.Value))
            .Append(KeyValuePair.Create<string, string?>("ValkeyClient:ConnectionString", "localhost:6379")))
            .Build();

    private static ServiceProvider Build(IConfiguration configuration,
        Action<RedisDistributedSynchronizationOptionsBuilder>? configure = null) =>
        new ServiceCollection().AddValkeyDistributedLock(configuration, configure).BuildServiceProvider();

    // Holds a new lock and returns its key's seconds to live under prefix + name, or -1 when no such key.
    private static double HeldSeconds(ServiceProvider sp, string prefix)
    {
        // The "N" format gives 32 hex digits with no dashes, so each call uses a name no earlier
        // run has left behind.
        var name = Guid.NewGuid().ToString("N");
        using var handle = sp.GetRequiredService<IDistributedLockProvider>().AcquireLock(name);
        // KeyTimeToLive gives null when the key is absent or has no expiry. A wrong prefix
        // therefore yields -1 and fails any range check.
        var ttl = sp.GetRequiredService<IConnectionMultiplexer>().GetDatabase().KeyTimeToLive(prefix + name);
        // The handle is disposed only after this return, so the TTL was read while the lock was
        // held.
        return ttl?.TotalSeconds ?? -1;
    }

    [Fact]
    public void ConfiguredLocksUsePrefixAndExpiry()
    {
        using var sp = Build(Config(("KeyPrefix", "app:"), ("ExpirySeconds", "60")));

        Assert.Equal("app:", sp.GetRequiredService<IOptions<LockOptions>>().Value.KeyPrefix);
        // TTL only falls from 60, so the range allows for a few seconds between acquiring and
        // reading.
        Assert.InRange(HeldSeconds(sp, "app:"), 55, 60);
    }

    [Fact]
    public void ConfigureOverridesConfiguration()
    {
        // Configuration says 60 seconds but the delegate says 40. A TTL within 35–40 shows the
        // delegate is applied after configuration.
        using var sp = Build(Config(("ExpirySeconds", "60")), o => o.Expiry(TimeSpan.FromSeconds(40)));
        Assert.InRange(HeldSeconds(sp, ""), 35, 40);
    }

    [Fact]
    public void MissingSectionFallsBackToDefaults()
    {
        using var sp = Build(Config());
        // With no lock section, the key carries no prefix and the TTL falls within 25–30.
        Assert.InRange(HeldSeconds(sp, ""), 25, 30);
    }

    [Fact]
    public void SecondRegistrationKeepsFirstProvider()
    {
        var services = new ServiceCollection().AddValkeyDistributedLock(Config(("KeyPrefix", "first:")));
        services.AddValkeyDistributedLock(Config(("KeyPrefix", "second:")));
        using var sp = services.BuildServiceProvider();

        // The key is found under "first:", so the second call did not replace the first provider.
        Assert.InRange(HeldSeconds(sp, "first:"), 25, 30);
    }

    [Fact]
    public void DefaultsOverloadNeedsRegisteredConnection()
    {
        using var sp = new ServiceCollection()
            .AddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect("localhost:6379"))
            .AddValkeyDistributedLock().BuildServiceProvider();
        Assert.InRange(HeldSeconds(sp, ""), 25, 30);

        // There is no IConnectionMultiplexer here, so resolving the provider fails.
        using var bare = new ServiceCollection().AddValkeyDistributedLock().BuildServiceProvider();
        Assert.Throws<InvalidOperationException>(() => bare.GetRequiredService<IDistributedLockProvider>());
    }

    [Fact]
    public void AddValkeyConnectsToConfiguredServer()
    {
        using var sp = new ServiceCollection().AddValkey(Config()).BuildServiceProvider();
        // Ping makes a round trip, so the test fails if the server is unreachable.
        sp.GetRequiredService<IConnectionMultiplexer>().GetDatabase().Ping();
    }

    [Fact]
    public void HeldLockRefusesSecondTryUntilReleased()
    {
        using var sp = Build(Config(("KeyPrefix", "t:")));
        var provider = sp.GetRequiredService<IDistributedLockProvider>();
        var name = Guid.NewGuid().ToString("N");

        // The handle is not in a using statement, so it can be released partway through the test.
        var handle = provider.AcquireLock(name);
        Assert.Null(provider.TryAcquireLock(name));
        handle.Dispose();

        // Disposing the handle deletes the key at once rather than leaving it to expire.
        Assert.False(sp.GetRequiredService<IConnectionMultiplexer>().GetDatabase().KeyExists("t:" + name));
        using var again = provider.TryAcquireLock(name);
        Assert.NotNull(again);
    }

    [Fact]
    public void NullArgumentsAreRejected()
    {
        Assert.Throws<ArgumentNullException>(() => ServiceCollectionExtensions.AddValkeyDistributedLock(null!, Config()));
        // The cast picks the IConfiguration overload over the parameterless one.
        Assert.Throws<ArgumentNullException>(() => new ServiceCollection().AddValkeyDistributedLock((IConfiguration)null!));
        Assert.Throws<ArgumentNullException>(() => ServiceCollectionExtensions.AddValkeyDistributedLock(null!));
        Assert.Throws<ArgumentNullException>(() => ValkeyServiceCollectionExtensions.AddValkey(null!, Config()));
        Assert.Throws<ArgumentNullException>(() => new ServiceCollection().AddValkey(null!));
    }
}
