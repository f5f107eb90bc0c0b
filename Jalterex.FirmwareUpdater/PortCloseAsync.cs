/*
 * Adds CloseAsync overloads to IPort: one passes -1 for no deadline, and the other converts a
 * TimeSpan to whole milliseconds by truncation, so 1.9 ms becomes 1.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortCloseAsync
    {
        public static Task<bool> CloseAsync(this IPort port, CancellationToken cancellationToken = default)
            => port.CloseAsync(-1, cancellationToken);

        public static Task<bool> CloseAsync(this IPort port, TimeSpan timeout,
            CancellationToken cancellationToken = default)
            => port.CloseAsync((int) (timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
    }
}
