/*
 * Extension methods that keep calling an ILink's ReadAsync until a given byte range is filled.
 * They return true only when every requested byte arrived before cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SerialPortWrapper {
    public static class LinkFillAsync {
        public static Task<bool> FillAsync(this ILink link, byte[] array, CancellationToken cancellationToken) =>
            FillAsyncImpl(link, array, 0, array.Length, cancellationToken);

        public static Task<bool> FillAsync(this ILink link, byte[] array, int offset,
            int count, CancellationToken cancellationToken) =>
            FillAsyncImpl(link, array, offset, count, cancellationToken);

        public static Task<bool> FillAsync(this ILink link, ArraySegment<byte> arraySegment,
            CancellationToken cancellationToken) =>
            FillAsyncImpl(link, arraySegment.Array, arraySegment.Offset,
                arraySegment.Count, cancellationToken);

        /// <summary>
        /// offset must lie inside the array, and offset + count must not pass its end. For example,
        /// with length 10 and offset 2, count may be at most 8.
        /// </summary>
        static void CheckValues(ILink link, byte[] array, int offset, int count) {
            ArgumentNullException.ThrowIfNull(link, nameof(link));

            ArgumentNullException.ThrowIfNull(array, nameof(array));
            if (offset < 0 || array.Length <= offset)
                throw new ArgumentOutOfRangeException(nameof(offset));
            if (count < 0 || array.Length < offset + count)
                throw new ArgumentOutOfRangeException(nameof(count));
        }

        static async Task<bool> FillAsyncImpl(ILink link, byte[] array, int offset,
            int count, CancellationToken cancellationToken) {
            // A zero count succeeds before any validation, so even an out-of-range offset is
            // accepted in that case.
            if (count == 0)
                return true;

            CheckValues(link, array, offset, count);
            try {
                // A read may deliver fewer bytes than asked, so offset and count advance by what
                // arrived. For example, offset 2 and count 8 followed by reads of 5 and 3 finishes
                // with count 0.
                while (!cancellationToken.IsCancellationRequested && count > 0) {
                    var read = await link.ReadAsync(array, offset, count, cancellationToken)
                        .ConfigureAwait(continueOnCapturedContext: false);
                    offset += read;
                    count -= read;
                }

                // False when cancellation stopped the loop with bytes still missing.
                return count == 0;
            }
            catch (OperationCanceledException) {
                return false;
            }
        }
    }
}
