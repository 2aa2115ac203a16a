/*
 * Wraps another lock provider so that every lock name it creates gets a fixed prefix before being
 * passed on.
 */
using Medallion.Threading;

namespace Elladex.DistributedLock;

internal sealed class PrefixedDistributedLockProvider : IDistributedLockProvider
{
    private readonly IDistributedLockProvider _inner;
    private readonly string _keyPrefix;

    public PrefixedDistributedLockProvider(IDistributedLockProvider inner, string keyPrefix)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        // A null prefix becomes empty, so names then pass through unchanged.
        _keyPrefix = keyPrefix ?? string.Empty;
    }

    public IDistributedLock CreateLock(string name)
    {
        return _inner.CreateLock(_keyPrefix + name);
    }
}
