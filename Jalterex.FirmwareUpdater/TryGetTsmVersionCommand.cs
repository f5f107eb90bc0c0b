using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// TSM variant: the reply carries only the version, the type is TSM.
    /// </summary>
    internal static class TryGetTsmVersionCommand
    {
        /**
         * Static fields
         */
        private static readonly Regex Regex = new Regex(@"\$SMRSP,VER,1,(?<version>[^*]*)\*", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /**
         * Static methods
         */
        public static async Task<(bool, DeviceType, string)> TryGetVersion(IPort port, CancellationToken cancellationToken)
        {
            // Sends "$SMVER,1" and waits for a reply matching Regex. The version is everything
            // between "$SMRSP,VER,1," and the first "*", so it may be empty.
            var match = await port.ExecuteAsync(
                "$SMVER,1\r\n",
                Regex,
                cancellationToken).ConfigureAwait(false);
            // A null match means no matching reply. The type is then Unknown and the version is
            // empty.
            return match == null
                ? (false, DeviceType.Unknown, string.Empty)
                : (true, DeviceType.TSM, match.Groups["version"].Value);
        }
    }
}
