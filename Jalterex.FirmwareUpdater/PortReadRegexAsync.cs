/*
 * Reads from a port until the text received so far matches a regular expression. It returns the
 * Match, or null when the port reports a failure, the token is cancelled or the deadline passes.
 * Incoming bytes are decoded as ASCII and appended to one buffer, and the regex runs over all of
 * it after each read, so a pattern split across reads still matches. A timeout of exactly -1 means
 * no deadline; any other value is armed on a combined token.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortReadRegexAsync
    {
        public static Task<Match> ReadRegexAsync(this IPort port, Regex regex,
            CancellationToken cancellationToken = default)
            => ReadRegexAsyncImpl(port, regex, cancellationToken);

        public static Task<Match> ReadRegexAsync(this IPort port, Regex regex, int timeout,
            CancellationToken cancellationToken = default)
            => ReadRegexAsyncImpl(port, regex, timeout, cancellationToken);

        public static Task<Match> ReadRegexAsync(this IPort port, Regex regex, TimeSpan timeout,
            CancellationToken cancellationToken = default)
            => ReadRegexAsyncImpl(port, regex, (int) (timeout.Ticks / TimeSpan.TicksPerMillisecond),
                cancellationToken);

        private static async Task<Match> ReadRegexAsyncImpl(IPort port, Regex regex,
            CancellationToken cancellationToken)
        {
            var buffer = new byte[1024];
            var builder = new StringBuilder();
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Each read uses the no-deadline overload, so only this token ends it.
                    // Port.ReadAsync turns cancellation into -1, which ends the loop with null.
                    var count = await port.ReadAsync(buffer,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (count < 0)
                        return null;
                    // A zero-byte read appends nothing, but the match is re-run and the loop reads
                    // again. Example: chunks ASSET TRANSP then ARENT MODE\r fail the first match
                    // and succeed on the second.
                    if (count > 0)
                        builder.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    var match = regex.Match(builder.ToString());
                    if (match.Success)
                        return match;
                }

                return null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        private static Task<Match> ReadRegexAsyncImpl(IPort port, Regex regex, int timeout,
            CancellationToken cancellationToken)
        {
            if (timeout != -1)
                return Impl();
            return ReadRegexAsyncImpl(port, regex, cancellationToken);

            async Task<Match> Impl()
            {
                using var timeoutCancellationTokenSource = new CancellationTokenSource();
                // With a cancellable caller token, the deadline is armed on the linked source;
                // otherwise it is armed on a fresh standalone source.
                var cancellationTokenSource = cancellationToken.CanBeCanceled
                    ? CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token,
                        cancellationToken)
                    : new CancellationTokenSource();
                try
                {
                    cancellationTokenSource.CancelAfter(timeout);
                    return await ReadRegexAsyncImpl(port, regex, cancellationTokenSource.Token)
                        .ConfigureAwait(false);
                }
                finally
                {
                    cancellationTokenSource.Dispose();
                }
            }
        }
    }
}
