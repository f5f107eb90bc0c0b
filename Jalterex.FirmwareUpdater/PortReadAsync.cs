/*
 * Adds ReadAsync overloads to IPort that fill in defaults and forward to the five-argument read. A
 * whole array means offset 0 and count array.Length, and an ArraySegment supplies its own array,
 * offset and count. A missing timeout becomes -1 (no deadline), and a TimeSpan is converted to
 * whole milliseconds by truncation. Each returns the byte count from the port, or -1 on failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortReadAsync
    {
        public static Task<int> ReadAsync(this IPort port, byte[] array, CancellationToken cancellationToken = default)
            => port.ReadAsync(array, 0, array.Length, -1, cancellationToken);

        public static Task<int> ReadAsync(this IPort port, byte[] array, int offset, int count,
            CancellationToken cancellationToken = default)
            => port.ReadAsync(array, offset, count, -1, cancellationToken);

        /// <summary>
        /// Bytes land in the segment's underlying array starting at its Offset, and the returned
        /// count is measured from that offset.
        /// </summary>
        public static Task<int> ReadAsync(this IPort port, ArraySegment<byte> arraySegment,
            CancellationToken cancellationToken = default)
            => port.ReadAsync(arraySegment.Array, arraySegment.Offset, arraySegment.Count, -1, cancellationToken);

        public static Task<int> ReadAsync(this IPort port, byte[] array, int timeout = -1,
            CancellationToken cancellationToken = default)
            => port.ReadAsync(array, 0, array.Length, timeout, cancellationToken);

        public static Task<int> ReadAsync(this IPort port, byte[] array, int offset, int count,
            int timeout = -1, CancellationToken cancellationToken = default)
            => port.ReadAsync(array, offset, count, timeout, cancellationToken);

        public static Task<int> ReadAsync(this IPort port, ArraySegment<byte> arraySegment, int timeout = -1,
            CancellationToken cancellationToken = default)
            => port.ReadAsync(arraySegment.Array, arraySegment.Offset, arraySegment.Count, timeout,
                cancellationToken);

        /// <summary>
        /// Example: TimeSpan.FromSeconds(2.5) gives 25,000,000 ticks / 10,000 = 2500 ms.
        /// Timeout.InfiniteTimeSpan gives -1, so it also means no deadline. Any span under 1 ms
        /// becomes 0, which Port also treats as no deadline.
        /// </summary>
        public static Task<int> ReadAsync(this IPort port, byte[] array, TimeSpan timeout,
            CancellationToken cancellationToken = default)
            => port.ReadAsync(array, 0, array.Length, (int) (timeout.Ticks / TimeSpan.TicksPerMillisecond),
                cancellationToken);

        public static Task<int> ReadAsync(this IPort port, byte[] array, int offset, int count,
            TimeSpan timeout, CancellationToken cancellationToken = default)
            => port.ReadAsync(array, offset, count, (int) (timeout.Ticks / TimeSpan.TicksPerMillisecond),
                cancellationToken);

        public static Task<int> ReadAsync(this IPort port, ArraySegment<byte> arraySegment, TimeSpan timeout,
            CancellationToken cancellationToken = default)
            => port.ReadAsync(arraySegment.Array, arraySegment.Offset, arraySegment.Count,
                (int) (timeout.Ticks / TimeSpan.TicksPerMillisecond),
                cancellationToken);
    }
}
