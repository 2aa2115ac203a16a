/*
 * Builds settings from the command-line arguments and registers the Valkey distributed lock from
 * them. For each argument that does not start with "--", it acquires a lock under that name and
 * prints the key and its time to live. While still holding the lock it makes a second,
 * non-blocking attempt on the same name, then releases the lock.
 */
#:project ../src/Elladex.DistributedLock.csproj
#:package Microsoft.Extensions.Configuration.CommandLine@10.0.0
#:package Microsoft.Extensions.DependencyInjection@10.0.0
using Elladex.DistributedLock;
using Medallion.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

// Settings come as --Key=value arguments; every other argument is a lock name.
var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
using var services = new ServiceCollection().AddValkeyDistributedLock(configuration).BuildServiceProvider();
var locks = services.GetRequiredService<IDistributedLockProvider>();
var db = services.GetRequiredService<IConnectionMultiplexer>().GetDatabase();
// If no prefix is set, this is null, and null + name is just name, so the printed key is the bare
// lock name.
var prefix = configuration["ValkeyClient:Lock:KeyPrefix"];

foreach (var name in args.Where(a => !a.StartsWith("--")))
{
    using (locks.AcquireLock(name))
    {
        Console.WriteLine($"{name}: held as key {prefix + name}, {db.KeyTimeToLive(prefix + name)} left");
        // This runs inside the using block, so the lock is still held and TryAcquireLock is
        // expected to return null.
        Console.WriteLine($"{name}: second try {(locks.TryAcquireLock(name) is null ? "refused" : "granted")}");
    }
    Console.WriteLine($"{name}: released");
}
