/*
 * Adds OpenAsync overloads to IPort: one passes -1 for no deadline, and the other converts a
 * TimeSpan to whole milliseconds by truncation, so 2.9 ms becomes 2.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortOpenAsync
    {
        public static Task<bool> OpenAsync(this IPort port, CancellationToken cancellationToken = default)
            => port.OpenAsync(-1, cancellationToken);

        public static Task<bool> OpenAsync(this IPort port, TimeSpan timeout,
            CancellationToken cancellationToken = default)
            => port.OpenAsync((int) (timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
    }
}
