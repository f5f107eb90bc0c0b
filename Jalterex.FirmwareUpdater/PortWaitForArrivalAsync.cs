/*
 * Adds WaitForArrivalAsync overloads to IPort. Without a timeout, -1 is passed and no deadline is
 * set, and a TimeSpan is truncated to whole milliseconds. They return what the port reports, which
 * is false on failure, cancellation or timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortWaitForArrivalAsync
    {
        public static Task<bool> WaitForArrivalAsync(this IPort port, CancellationToken cancellationToken = default)
            => port.WaitForArrivalAsync(-1, cancellationToken);

        public static Task<bool> WaitForArrivalAsync(this IPort port, int timeout,
            CancellationToken cancellationToken = default)
            => port.WaitForArrivalAsync(timeout, cancellationToken);

        public static Task<bool> WaitForArrivalAsync(this IPort port, TimeSpan timeout,
            CancellationToken cancellationToken = default)
            => port.WaitForArrivalAsync((int) (timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
    }
}
