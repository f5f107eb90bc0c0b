using System;
using System.Threading;
using System.Threading.Tasks;
using SerialPortWrapper;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// A connection to a device, serial or Bluetooth. Port is the implementation.
    /// </summary>
    public interface IPort : IDisposable
    {
        ConnectionType Type { get; }
        string Name { get; }
        DeviceType DeviceType { get; }

        void SetDeviceType(DeviceType deviceType);

        Task<bool> OpenAsync(int timeout, CancellationToken cancellationToken = default);
        Task<bool> CloseAsync(int timeout, CancellationToken cancellationToken = default);
        Task<bool> WriteAsync(byte[] array, int offset, int count, int timeout, CancellationToken cancellationToken = default);
        Task<int> ReadAsync(byte[] array, int offset, int count, int timeout, CancellationToken cancellationToken = default);
        Task<bool> WaitForRemovalAsync(int timeout, CancellationToken cancellationToken = default);
        Task<bool> WaitForArrivalAsync(int timeout, CancellationToken cancellationToken = default);
    }
}
