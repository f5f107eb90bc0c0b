/*
 * Sends the $SMSTA,1 status request to a TSM device and takes the IMEI from a reply of
 * "$SMRSP,STA,1," followed by 15 digits and an asterisk.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jalterex.Firmware;

namespace Jalterex.FirmwareUpdater
{
    internal static class TryGetTsmImeiCommand
    {
        /**
         * Static fields
         */
        private static readonly Regex Regex = new Regex(@"\$SMRSP,STA,1,(?<imei>\d{15})\*", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /**
         * Static methods
         */
        public static async Task<(bool, string)> TryGetImei(IPort port, CancellationToken cancellationToken)
        {
            var match = await port.ExecuteAsync(
                "$SMSTA,1\r\n",
                Regex,
                cancellationToken).ConfigureAwait(false);
            // Unlike the generic command, the 15 digits are required here, so a match always
            // carries a full IMEI; no match gives false with an empty string.
            return match == null
                ? (false, string.Empty)
                : (true, match.Groups["imei"].Value);
        }
    }
}
