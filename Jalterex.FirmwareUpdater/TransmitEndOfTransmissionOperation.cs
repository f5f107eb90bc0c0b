/*
 * Sends the end-of-transmission control byte and succeeds only if the reply matches ACK directly
 * followed by C, waiting at most 20 s.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public sealed class TransmitEndOfTransmissionOperation
        : Operation<bool>
    {
        /**
         * Static fields
         */
        private static readonly Regex Regex = new Regex(@"^\x06C$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /**
         * Methods
         */
        public override async Task<bool> TryExecute(
            IPort port,
            int timeout,
            CancellationToken cancellationToken)
        {
            using (var cancellation = TimeCancellation.FromMilliseconds(20000))
            {
                // The pattern is anchored, so the matched text must be only ACK and C, with at
                // most a trailing newline.
                var result = await port.ExecuteAsync("\x04", Regex, cancellation.Token).ConfigureAwait(false);
                return result != null;
            }
        }
    }
}
