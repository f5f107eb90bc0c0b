/*
 * Adds WriteAsync overloads to IPort that fill in defaults and forward to the five-argument write.
 * A whole array means offset 0 and count array.Length, and an ArraySegment supplies its array,
 * offset and count. A missing timeout becomes -1, meaning no deadline, and a TimeSpan is truncated
 * to whole milliseconds. Each returns true only when the port reports the write done.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortWriteAsync
    {
        public static Task<bool> WriteAsync(this IPort port, byte[] array,
            CancellationToken cancellationToken = default)
            => port.WriteAsync(array, 0, array.Length, -1, cancellationToken);

        public static Task<bool> WriteAsync(this IPort port, ArraySegment<byte> arraySegment,
            CancellationToken cancellationToken = default)
            => port.WriteAsync(arraySegment.Array, arraySegment.Offset, arraySegment.Count, -1, cancellationToken);

        public static Task<bool> WriteAsync(this IPort port, byte[] array, int offset, int count,
            CancellationToken cancellationToken = default)
            => port.WriteAsync(array, offset, count, -1, cancellationToken);

        public static Task<bool> WriteAsync(this IPort port, byte[] array, int timeout,
            CancellationToken cancellationToken = default)
            => port.WriteAsync(array, 0, array.Length, timeout, cancellationToken);

        /// <summary>
        /// The segment's Array, Offset and Count pass through unchanged, so only the slice is
        /// written. Example: a segment at offset 4 with count 10 writes array[4] through array[13].
        /// </summary>
        public static Task<bool> WriteAsync(this IPort port, ArraySegment<byte> arraySegment, int timeout = -1,
            CancellationToken cancellationToken = default)
            => port.WriteAsync(arraySegment.Array, arraySegment.Offset, arraySegment.Count, timeout, cancellationToken);

        public static Task<bool> WriteAsync(this IPort port, byte[] array, int offset, int count, int timeout,
            CancellationToken cancellationToken = default)
            => port.WriteAsync(array, offset, count, timeout, cancellationToken);

        /// <summary>
        /// Example: TimeSpan.FromTicks(15009999) gives 1500 ms, dropping the remainder. Spans under
        /// 1 ms give 0, which Port treats as no deadline.
        /// </summary>
        public static Task<bool> WriteAsync(this IPort port, byte[] array, TimeSpan timeout,
            CancellationToken cancellationToken = default)
            => port.WriteAsync(array, 0, array.Length, (int) (timeout.Ticks / TimeSpan.TicksPerMillisecond),
                cancellationToken);

        public static Task<bool> WriteAsync(this IPort port, ArraySegment<byte> arraySegment, TimeSpan timeout,
            CancellationToken cancellationToken = default)
            => port.WriteAsync(arraySegment.Array, arraySegment.Offset, arraySegment.Count,
                (int) (timeout.Ticks / TimeSpan.TicksPerMillisecond),
                cancellationToken);

        public static Task<bool> WriteAsync(this IPort port, byte[] array, int offset, int count, TimeSpan timeout,
            CancellationToken cancellationToken = default)
            => port.WriteAsync(array, offset, count, (int) (timeout.Ticks / TimeSpan.TicksPerMillisecond),
                cancellationToken);
    }
}
