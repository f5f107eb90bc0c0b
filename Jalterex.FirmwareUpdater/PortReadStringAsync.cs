/*
 * Reads one chunk of at most 1024 bytes from a port and decodes it as ASCII, without waiting for
 * more data or any terminator. A failed, empty or timed-out read gives an empty string rather than
 * null. The TimeSpan overload truncates to whole milliseconds.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortReadStringAsync
    {
        public static Task<string> ReadStringAsync(this IPort port, CancellationToken cancellationToken = default)
            => port.ReadStringAsync(-1, cancellationToken);

        public static async Task<string> ReadStringAsync(this IPort port, int timeout,
            CancellationToken cancellationToken = default)
        {
            var buffer = new byte[1024];
            var length = await port.ReadAsync(buffer, timeout, cancellationToken).ConfigureAwait(false);
            return length > 0 ? Encoding.ASCII.GetString(buffer, 0, length) : string.Empty;
        }

        public static Task<string> ReadStringAsync(this IPort port, TimeSpan timeout,
            CancellationToken cancellationToken = default)
            => port.ReadStringAsync((int) (timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
    }
}
