using System.Threading;
using System.Threading.Tasks;
using Jalterex.Firmware;
using Jalterex.FirmwareUpdater.Events;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// Updates the firmware of the device, or of its Bluetooth module, behind the port.
    /// </summary>
    public static class PortFlashAsync
    {
        /// <summary>
        /// Reports each step through events; throws FlashOperationFailedException when a step fails.
        /// </summary>
        public static async Task FlashAsync(this IPort port, string filename, FrameContainer container,
            FlashOperationEvents events, FlashType flashType, CancellationToken cancellationToken = default)
        {
            var operation = new FlashOperation(filename, container, events, flashType);
            if (!await port.ExecuteAsync(operation, -1, cancellationToken).ConfigureAwait(false))
            {
                throw new FlashOperationFailedException();
            }
        }
    }
}
