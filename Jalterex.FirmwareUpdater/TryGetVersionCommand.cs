using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// Asks a TM or NORBETRA device for its type and firmware version.
    /// </summary>
    internal static class TryGetVersionCommand
    {
        /**
         * Static fields
         */
        private static readonly Regex Regex = new Regex(@"VER:(?<type>TM|NORBETRA),(?<version>[^\r]*)\r", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /**
         * Static methods
         */
        public static async Task<(bool, DeviceType, string)> TryGetVersion(IPort port, CancellationToken cancellationToken)
        {
            var match = await port.ExecuteAsync(
                ".ver\r\n",
                Regex,
                cancellationToken).ConfigureAwait(false);
            // Enum.Parse only ever receives "TM" or "NORBETRA", the two names the pattern admits,
            // so DeviceType must keep members with exactly those names. The version ends at the
            // first carriage return.
            return match == null
                ? (false, DeviceType.Unknown, string.Empty)
                : (true, Enum.Parse<DeviceType>(match.Groups["type"].Value), match.Groups["version"].Value);
        }
    }
}
