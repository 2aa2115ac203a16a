/*
 * Settings for the lock key prefix, expiry, validity, extension cadence and busy-wait sleep range,
 * each with a default used when configuration omits it.
 */
namespace Elladex.DistributedLock;

public class LockOptions
{
    public string KeyPrefix { get; set; } = string.Empty;

    public int ExpirySeconds { get; set; } = 30;

    public int MinValiditySeconds { get; set; } = 25;

    public int ExtensionCadenceSeconds { get; set; } = 10;

    public int BusyWaitMinMilliseconds { get; set; } = 10;

    public int BusyWaitMaxMilliseconds { get; set; } = 800;
}
