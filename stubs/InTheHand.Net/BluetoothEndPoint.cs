// Stand-in for the Bluetooth stack: a device address and the service to reach on it.
namespace InTheHand.Net
{
    public sealed class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; }

        public Guid Service { get; }
    }
}
