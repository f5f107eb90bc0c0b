/*
 * Sends the .imei command and returns the IMEI from a reply of "IMEI:" followed by 15 digits and a
 * carriage return.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    internal static class TryGetImeiCommand
    {
        /**
         * Static fields
         */
        private static readonly Regex Regex = new Regex(@"IMEI:(?<imei>\d{15})?\r", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /**
         * Static methods
         */
        public static async Task<(bool, string)> TryGetImei(IPort port, CancellationToken cancellationToken)
        {
            var match = await port.ExecuteAsync(
                ".imei\r\n",
                Regex,
                cancellationToken).ConfigureAwait(false);
            // The digits are optional in the pattern, so a bare "IMEI:" with a carriage return
            // still gives true with an empty string; only no match at all gives false.
            return match == null
                ? (false, string.Empty)
                : (true, match.Groups["imei"].Value);
        }
    }
}
