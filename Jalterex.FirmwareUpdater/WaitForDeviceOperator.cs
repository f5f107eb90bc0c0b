using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    internal static class WaitForDeviceOperator
    {
        /// <summary>
        /// Opens the port and asks for the device until one answers: any device when device is
        /// null, else one with the same IMEI. Null once the token is cancelled.
        /// </summary>
        public static async Task<Device> WaitForDeviceAsync(IPort port, Device device, CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (await port.OpenAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var found = await port.ExecuteAsync(DeviceInfoOperation.Default, -1, cancellationToken).ConfigureAwait(false);
                        if (found != Device.Empty && (device == null || found.Imei == device.Imei))
                        {
                            return found;
                        }
                    }
                    await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            return null;
        }
    }
}
