/*
 * Asks the device whether the firmware in a frame container may be installed, and maps its numeric
 * reply to a Result. The query text is built from the container's device id, version and spec id.
 * It is sent over a port that is opened with a 1 s limit and closed again before the reply is
 * interpreted. The send-and-match step has its own 5 s limit.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jalterex.Firmware;

namespace Jalterex.FirmwareUpdater
{
    public sealed class QueryUpdateOperation
        : Operation<QueryUpdateOperation.Result>
    {
        /**
         * Enums
         */
        public enum Result
        {
            Timeout = -1,
            Ok = 0,
            WrongDeviceId = 1,
            WrongVersion = 2,
            WrongSpecId = 3,
            Error = 4
        }

        /**
         * Static fields
         */
        private static readonly Regex Regex = new Regex(@"\<UPDQUERY\>\:(?<Result>-?\d+)[\r\n]",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);


        /**
         * Fields
         */
        private readonly FrameContainer _container;

        /**
         * Constructors
         */
        public QueryUpdateOperation(FrameContainer container)
        {
            _container = container;
        }

        /**
         * Methods
         */
        public override async Task<Result> TryExecute(
            IPort port,
            int timeout,
            CancellationToken cancellationToken)
        {
            using (var cancellation = TimeCancellation.FromMilliseconds(5000))
            {
                var isOpen = await port.OpenAsync(1000, cancellationToken).ConfigureAwait(false);
                if (isOpen == false)
                {
                    return Result.Error;
                }
                var formatedQuery = FormatQuery(_container);
                var match =
                    await port.ExecuteAsync(formatedQuery + "\r\n", Regex, cancellation.Token).ConfigureAwait(false);
                // The port is closed whether or not a reply matched.
                await port.CloseAsync(1000, cancellationToken).ConfigureAwait(false);
                // No matching reply from the exchange is reported as Timeout.
                if (match == null)
                {
                    return Result.Timeout;
                }
                // The reply must be "<UPDQUERY>:" followed by a possibly negative integer and a
                // carriage return or line feed; for example, a reply of -6 maps to WrongVersion.
                var id = int.Parse(match.Groups["Result"].Value, CultureInfo.InvariantCulture);
                switch (id)
                {
                    case 0:
                    {
                        return Result.Ok;
                    }
                    case -5:
                    {
                        return Result.WrongDeviceId;
                    }
                    case -6:
                    {
                        return Result.WrongVersion;
                    }
                    case -7:
                    {
                        // Code -7 and any code not listed fall through to Error.
                        break;
                    }
                    case -8:
                    {
                        return Result.WrongSpecId;
                    }
                }
                return Result.Error;
            }
        }

        /**
         * Static methods
         */
        private static string FormatQuery(FrameContainer container)
        {
            // Example: device id 123, version 1.2.3 and spec id 7 give
            // ":cfg_updquery:123,01.02.03,7". A null version becomes new Version(), whose Build of
            // -1 is clamped to 0, giving 00.00.00.
            var version = container.Version ?? new System.Version();
            // A missing device id is sent as -1, and a spec id of 0 or null is left out entirely.
            var pid = container.DeviceId ?? -1;
            var specId = container.SpecId ?? 0;

            var builder = new StringBuilder()
                .Append(":cfg_updquery:")
                .AppendFormat("{0},", pid)
                .AppendFormat("{0:00}", version.Major > 0 ? version.Major : 0)
                .Append(".")
                .AppendFormat("{0:00}", version.Minor > 0 ? version.Minor : 0)
                .Append(".")
                .AppendFormat("{0:00}", version.Build > 0 ? version.Build : 0);
            if (specId != 0)
            {
                builder = builder.AppendFormat(",{0}", specId);
            }
            return builder.ToString();
        }
    }
}
