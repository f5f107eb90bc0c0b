/*
 * Switches a device into boot mode over a port. It asks for transparent mode, checks the reply for
 * the expected text, requests a YModem image transfer, then waits for the bootloader to start. It
 * first tries WaitForBootloaderStart, then reads BootStartRegex for up to 10 s. The sequence is
 * retried up to the given count, with a 200 ms pause before each attempt.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    internal sealed class BlueNrgEnterBootModeOperation : EnterBootModeOperation
    {
        /// <summary>
        /// Milliseconds; used both for reading the transparent-mode reply and for the fallback
        /// BootStartRegex read.
        /// </summary>
        private const int Timeout = 10000;
        private const string EnterTranspResponse = "ASSET TRANSPARENT MODE\r";
        private const string EnterTranspRequest = "@asset_transp\r";
        private const string StartYModemRequest = "image ymodem\r";

        private readonly int _retryCount;

        public BlueNrgEnterBootModeOperation(int retryCount) : base(retryCount) =>
            _retryCount = retryCount;

        public override async Task<Result> TryExecute(IPort port, int timeout, CancellationToken cancellationToken)
        {
            // A retry count of 0 or less skips the loop and reports Timeout. A port that fails to
            // open ends all attempts with Error instead of retrying.
            for (var retryAttempt = 0; retryAttempt < _retryCount; ++retryAttempt)
            {
                // Task.Delay throws OperationCanceledException when the token is cancelled, and
                // that exception leaves this method rather than becoming a Result.
                await Task.Delay(200, cancellationToken).ConfigureAwait(false);

                if (!await port.OpenAsync(cancellationToken).ConfigureAwait(false))
                    return Result.Error;

                if (await EnterTransparentMode(port, cancellationToken).ConfigureAwait(false))
                {
                    await Task.Delay(200, cancellationToken).ConfigureAwait(false);

                    if (await WaitForBootloaderStart(port, cancellationToken))
                        return Result.Ok;

                    using var cancellation = TimeCancellation.FromMilliseconds(Timeout);
                    var match =
                        await port.ReadRegexAsync(BootStartRegex, cancellation.Token).ConfigureAwait(false);
                    // A null match from a failed or timed-out read counts as not found, so the
                    // loop moves on to the next attempt.
                    if (match?.Success ?? false)
                        return Result.Ok;
                }
            }

            return Result.Timeout;
        }

        private static async Task<bool> EnterTransparentMode(IPort handler, CancellationToken cancellationToken)
        {
            await handler.WriteStringAsync(EnterTranspRequest, cancellationToken).ConfigureAwait(false);
            var result = await handler.ReadStringAsync(Timeout, cancellationToken).ConfigureAwait(false);
            // The reply is one read of at most 1024 bytes, so the expected text must arrive within
            // that single chunk.
            if (!result.Contains(EnterTranspResponse))
                return false;
            await handler.WriteStringAsync(StartYModemRequest, cancellationToken).ConfigureAwait(false);
            return true;
        }
    }
}
