/*
 * Queries a device on an open port for its type, firmware version and IMEI, and returns
 * Device.Empty if either query fails. The version query runs first and supplies the device type,
 * then the IMEI query runs. TSM devices get their own command pair for both queries, chosen from
 * the port's current device type.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    internal sealed class DeviceInfoOperation
        : Operation<Device>
    {
        /**
         * Static fields
         */
        private static DeviceInfoOperation _default;

        /**
         * Constructors
         */
        private DeviceInfoOperation()
        {
            // EMPTY
        }

        /**
         * Properties
         */
        public static DeviceInfoOperation Default
        {
            get
            {
                // Created on first access and reused afterwards; the constructor is private, so
                // this is the only way to get an instance.
                return _default ?? (_default = new DeviceInfoOperation());
            }
        }

        /**
         * Methods
         */
        public override async Task<Device> TryExecute(IPort port, int timeout, CancellationToken cancellationToken)
        {
            // One 5 s budget covers both queries together, so a slow version reply leaves less
            // time for the IMEI query.
            using (var cancellation = TimeCancellation.FromMilliseconds(5000))
            {
                var (isSuccess, deviceType, version) = await DetectVersion(port, cancellation).ConfigureAwait(false);
                if (!isSuccess)
                {
                    return Device.Empty;
                }
                // The IMEI command is picked from port.DeviceType, not from the deviceType the
                // version query just returned.
                var (isImeiSuccess, imei) = await DetectImei(port, cancellation).ConfigureAwait(false);
                if (!isImeiSuccess)
                {
                    return Device.Empty;
                }
                return Device.Create(deviceType, imei, version);
            }
        }

        /**
         * Static methods
         */
        private static Task<(bool, string)> DetectImei(
            IPort port,
            TimeCancellation cancellation)
        {
            if (port.DeviceType == DeviceType.TSM)
            {
                return TryGetTsmImeiCommand.TryGetImei(port, cancellation.Token);
            }
            return TryGetImeiCommand.TryGetImei(port, cancellation.Token);
        }

        private static Task<(bool, DeviceType, string)> DetectVersion(
            IPort port,
            TimeCancellation cancellation)
        {
            if (port.DeviceType == DeviceType.TSM)
            {
                return TryGetTsmVersionCommand.TryGetVersion(port, cancellation.Token);
            }
            return TryGetVersionCommand.TryGetVersion(port, cancellation.Token);
        }
    }
}
