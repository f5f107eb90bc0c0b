/*
 * Extension methods that read from an ILink until a given byte pattern appears anywhere in the
 * incoming data, with an optional timeout. WaitForAsyncImpl races three sources on one
 * TaskCompletionSource: a background ReceiveDataAsync loop that sets true on a match, and a
 * one-shot timer and the caller's token, which both set false. The first result set wins, and
 * later TrySet calls do nothing. When the wait ends, the background read is cancelled through a
 * linked token and the timer and registration are disposed. Overloads without a timeout wait until
 * a match or cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SerialPortWrapper {
    public static class LinkWaitForAsync {
        public static Task<bool> WaitForAsync(
            this ILink link, byte[] array, CancellationToken cancellationToken) {
            return WaitForAsyncImpl(link, array, 0, array.Length, Timeout.InfiniteTimeSpan, cancellationToken);
        }

        public static Task<bool> WaitForAsync(
            this ILink link, byte[] array, int offset, int count, CancellationToken cancellationToken) {
            return WaitForAsyncImpl(
                link,
                array,
                offset,
                count,
                Timeout.InfiniteTimeSpan,
                cancellationToken);
        }

        public static Task<bool> WaitForAsync(
            this ILink link, ArraySegment<byte> arraySegment, CancellationToken cancellationToken) {
            return WaitForAsyncImpl(
                link,
                arraySegment.Array,
                arraySegment.Offset,
                arraySegment.Count,
                Timeout.InfiniteTimeSpan,
                cancellationToken);
        }

        public static Task<bool> WaitForAsync(this ILink link, byte[] array,
            TimeSpan timeout, CancellationToken cancellationToken) {
            return WaitForAsyncImpl(link, array, 0, array.Length, timeout, cancellationToken);
        }

        public static Task<bool> WaitForAsync(this ILink link, byte[] array,
            int offset, int count, TimeSpan timeout, CancellationToken cancellationToken) {
            return WaitForAsyncImpl(link, array, offset, count, timeout, cancellationToken);
        }

        public static Task<bool> WaitForAsync(this ILink link, ArraySegment<byte> arraySegment,
            TimeSpan timeout, CancellationToken cancellationToken) {
            return WaitForAsyncImpl(link, arraySegment.Array, arraySegment.Offset, arraySegment.Count,
                timeout, cancellationToken);
        }

        static async Task<bool> WaitForAsyncImpl(ILink link, byte[] array, int offset,
            int count, TimeSpan timeout, CancellationToken cancellationToken) {

            var completion = new TaskCompletionSource<bool>();
            Timer timer = null;

            var registration = default(CancellationTokenRegistration);
            using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            try {
                // Timeout.InfiniteTimeSpan is -1 ms, so it creates no timer, and neither does
                // zero. The timer fires once after timeout, and the infinite period prevents
                // repeats.
                if (timeout > TimeSpan.Zero) {
                    timer = new Timer(x => ((TaskCompletionSource<bool>)x)?.TrySetResult(false),
                        completion, timeout, Timeout.InfiniteTimeSpan);
                }

                // A token that can never be cancelled needs no registration.
                if (cancellationToken.CanBeCanceled) {
                    registration = cancellationToken.Register(
                        x => ((TaskCompletionSource<bool>)x).TrySetResult(false), completion);
                }

                // Not awaited: its outcome reaches the caller only through completion, and it is
                // cancelled once the wait ends.
                ReceiveDataAsync(completion, link, array, offset, count, readCancellation.Token);

                // An exception from the read loop surfaces here through TrySetException.
                return await completion.Task.ConfigureAwait(false);
            }
            finally {
                // Cancels the linked token so the background loop stops reading from the link once
                // the wait has returned.
                readCancellation.Cancel();
                await registration.DisposeAsync();
                if (timer != null)
                    await timer.DisposeAsync();
            }
        }

        /// <summary>
        /// Collects everything read into its own buffer, which starts at 1024 bytes. After each
        /// read it searches that buffer for array[offset..offset+count] with Helpers.IndexOf, and a
        /// non-negative index counts as a match. Earlier bytes are kept, so a pattern split across
        /// reads can still be found.
        /// </summary>
        static async Task ReceiveDataAsync(TaskCompletionSource<bool> completion, ILink link,
            byte[] array, int offset, int count, CancellationToken cancellationToken) {
            try {
                var buffer = new byte[1024];
                var read = 0;
                var remaining = buffer.Length;
                while (!cancellationToken.IsCancellationRequested) {
                    var bytesRead = await link.ReadAsync(buffer, read, remaining, cancellationToken)
                        .ConfigureAwait(continueOnCapturedContext: false);
                    read += bytesRead;
                    remaining -= bytesRead;
                    // The search is skipped until at least count bytes have arrived.
                    if (read >= count && Helpers.IndexOf(buffer, 0, read, array, offset, count) >= 0) {
                        completion.TrySetResult(true);
                        return;
                    }

                    if (remaining == 0) {
                        // A full buffer doubles: after 1024 bytes without a match it grows to
                        // 2048, leaving 1024 free.
                        Array.Resize(ref buffer, buffer.Length << 1);
                        remaining = buffer.Length - read;
                    }
                }
            }
            catch (OperationCanceledException) {
                // Any cancellation reports false, including the one from WaitForAsyncImpl's
                // finally.
                completion.TrySetResult(false);
            }
            catch (Exception ex) {
                completion.TrySetException(ex);
            }
            finally {
                // Ensures the completion ends even when the loop exits because the token was
                // cancelled between reads; it has no effect once a result is set.
                completion.TrySetResult(false);
            }
        }
    }
}
