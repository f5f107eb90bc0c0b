using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// Helpers that send a request and then wait for a reply or run a whole operation.
    /// </summary>
    public static class PortExecuteAsync
    {
        public static async Task<Match> ExecuteAsync(this IPort port, string command, Regex regex,
            CancellationToken cancellationToken)
        {
            // Retries the write every 100 ms until it succeeds or the token cancels; if cancelled,
            // the read below still runs on the cancelled token.
            while (!cancellationToken.IsCancellationRequested)
            {
                if (await port.WriteStringAsync(command, cancellationToken).ConfigureAwait(false))
                    break;
                await Task.Delay(100).ConfigureAwait(false);
            }
            return await port.ReadRegexAsync(regex, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Hands the port to the operation, which applies its own timeout handling.
        /// </summary>
        public static async Task<TResult> ExecuteAsync<TResult>(this IPort port, IOperation<TResult> operation,
            int timeout = -1, CancellationToken cancellationToken = default)
            => await operation.TryExecute(port, timeout, cancellationToken).ConfigureAwait(false);
    }
}
