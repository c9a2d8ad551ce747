/*
 * Interface for pacing Harvest requests: callers await WaitForSlotAsync before a request, and
 * Throttle maps a retry-after span to a TimeSpan.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Server.Plugins.Harvest.DataAccess;

public interface IHarvestRateLimiter
{
    Task WaitForSlotAsync(CancellationToken cancellationToken);
    TimeSpan Throttle(TimeSpan retryAfter);
}
