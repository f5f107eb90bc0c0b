/*
 * Puts a device into its bootloader and confirms that the bootloader is waiting for a transfer,
 * which it signals by sending "CCCC". Each attempt opens the port, writes a boot command chosen by
 * device type, applies a settling step for that type and then reads for the marker. Attempts
 * repeat up to the configured count. Failing to open the port ends everything with Error, while
 * running out of attempts gives Timeout.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    internal class EnterBootModeOperation
        : Operation<EnterBootModeOperation.Result>
    {
        /**
         * Enums
         */
        public enum Result
        {
            Ok = 0,
            Timeout = 1,
            Error = 2
        }

        /**
         * Fields
         */
        protected static readonly Regex BootStartRegex = new Regex("CCCC", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Number of full attempts; zero or less makes TryExecute return Timeout without touching
        /// the port.
        /// </summary>
        private readonly int _retryCount;

        /**
         * Constructors
         */
        public EnterBootModeOperation(int retryCount)
        {
            _retryCount = retryCount;
        }

        /**
         * Methods
         */
        public override async Task<Result> TryExecute(IPort port, int timeout, CancellationToken cancellationToken)
        {
            var retryAttempt = 0;
            while (retryAttempt < _retryCount)
            {
                // Every attempt, including the first, starts with a 200 ms pause before the port
                // is opened again.
                await Task.Delay(200, cancellationToken).ConfigureAwait(false);
                var isOpen = await port.OpenAsync(cancellationToken).ConfigureAwait(false);
                // An open failure is not retried: it ends all attempts at once with Error.
                if (isOpen == false)
                {
                    return Result.Error;
                }
                // A failed write of the boot command still uses up an attempt and moves straight
                // on to the next one.
                if (await EnterBootMode(port, cancellationToken).ConfigureAwait(false) == true)
                {
                    await Task.Delay(200, cancellationToken).ConfigureAwait(false);
                    // What follows the boot command depends on the device type. TM waits a fixed
                    // 10 s, NORBETRA watches the output, and the rest get a close and reopen. All but a
                    // successful NORBETRA then fall through to the 10 s read for "CCCC".
                    switch (port.DeviceType)
                    {
                        case DeviceType.TM:
                        {
                            await Task.Delay(10000, cancellationToken).ConfigureAwait(false);
                            break;
                        }
                        case DeviceType.NORBETRA:
                        {
                            var waitForBootloaderStartSuccess = await WaitForBootloaderStart(port, cancellationToken);
                            if (waitForBootloaderStartSuccess)
                            {
                                return Result.Ok;
                            }
                            break;
                        }
                        default:
                        {
                            await ReopenPort(port, cancellationToken);
                            break;
                        }
                    }
                    // Worst case for one TM attempt is 200 ms, the write, 200 ms, the 10 s wait
                    // and this 10 s read, so about 20.4 s plus write time; four attempts can take
                    // over 80 s.
                    using (var cancellation = TimeCancellation.FromMilliseconds(10000))
                    {
                        var match = await port
                            .ReadRegexAsync(BootStartRegex, cancellation.Token)
                            .ConfigureAwait(false);
                        // The pattern is unanchored, so "CCCC" anywhere in the text read counts as
                        // a match.
                        if (match?.Success == true)
                        {
                            return Result.Ok;
                        }
                    }
                }
                retryAttempt++;
            }
            return Result.Timeout;
        }

        /// <summary>
        /// Collects output until either "CCCC" appears (returns true) or the local-bootloader
        /// message appears or 10 s pass (reopens the port, returns false). Matching against the
        /// whole accumulated text also catches markers split across reads.
        /// </summary>
        protected async Task<bool> WaitForBootloaderStart(IPort port, CancellationToken cancellationToken)
        {
            var buffer = new StringBuilder();
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source stops the loop after 10 s or when the caller cancels, whichever
            // comes first.
            cancellation.CancelAfter(10000);
            while (!cancellation.IsCancellationRequested)
            {
                var response = await port.ReadStringAsync(cancellation.Token).ConfigureAwait(false);
                if (response != null)
                {
                    buffer.Append(response);
                    if (buffer.ToString().Contains("CCCC"))
                    {
                        return true;
                    }
                    if (buffer.ToString().Contains("Starting local bootloader..."))
                    {
                        break;
                    }
                }
            }
            // The reopen uses the caller's token, not the expired linked one, so it still runs
            // after the 10 s window has closed.
            await ReopenPort(port, cancellationToken);
            return false;
        }

        /// <summary>
        /// Closes the port, waits a fixed 10 s, then opens it again with the same token.
        /// </summary>
        protected static async Task ReopenPort(IPort port, CancellationToken cancellationToken)
        {
            await port.CloseAsync(cancellationToken).ConfigureAwait(false);
            await Task.Delay(10000, cancellationToken).ConfigureAwait(false);
            await port.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// TSM devices get the $SMRST reset sentence and every other type gets the
        /// .run_uart_boot_mode command; both writes have a 10 s timeout, and the write result is
        /// returned as is.
        /// </summary>
        private static async Task<bool> EnterBootMode(IPort port, CancellationToken cancellationToken)
        {
            switch (port.DeviceType)
            {
                case DeviceType.TSM:
                {
                    return await port.WriteStringAsync("$SMRST,0,AAEE\r\n", 10000, cancellationToken).ConfigureAwait(false);
                }
                default:
                {
                    return await port.WriteStringAsync(".run_uart_boot_mode\r\n", 10000, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
