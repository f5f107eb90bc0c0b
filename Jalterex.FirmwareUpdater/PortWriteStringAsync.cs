/*
 * Encodes text as ASCII and writes all of it in one call; characters outside ASCII are sent as
 * '?', the encoder's replacement. Without a timeout, -1 is passed for no deadline, and a TimeSpan
 * is truncated to whole milliseconds. A null text makes GetBytes throw.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortWriteStringAsync
    {
        public static Task<bool> WriteStringAsync(this IPort port, string text,
            CancellationToken cancellationToken = default)
            => port.WriteAsync(Encoding.ASCII.GetBytes(text), -1, cancellationToken);

        public static Task<bool> WriteStringAsync(this IPort port, string text, int timeout,
            CancellationToken cancellationToken = default)
            => port.WriteAsync(Encoding.ASCII.GetBytes(text), timeout, cancellationToken);

        public static Task<bool> WriteStringAsync(this IPort port, string text, TimeSpan timeout,
            CancellationToken cancellationToken = default)
            => port.WriteAsync(Encoding.ASCII.GetBytes(text), (int) (timeout.Ticks / TimeSpan.TicksPerMillisecond),
                cancellationToken);
    }
}
