using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SerialPortWrapper;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// A port over one of the SerialPortWrapper links. Opening an open link succeeds at once; the
    /// waits poll until the device behind the port is present, or gone.
    /// </summary>
    internal abstract class LinkPort : Port
    {
        private readonly ILink _link;

        protected LinkPort(ConnectionType type, string name, DeviceType deviceType, ILink link)
            : base(type, name, deviceType)
        {
            _link = link;
        }

        protected abstract Task<bool> IsPresentAsync(CancellationToken cancellationToken);

        protected override async Task<bool> OpenImpl(CancellationToken cancellationToken)
            => _link.Connected || (await _link.OpenAsync(Name, cancellationToken).ConfigureAwait(false)).IsSuccess;

        protected override Task<bool> CloseImpl(CancellationToken cancellationToken)
        {
            _link.Close();
            return Task.FromResult(true);
        }

        protected override Task<bool> WriteImpl(byte[] array, int offset, int count, CancellationToken cancellationToken)
            => _link.WriteAsync(array, offset, count, cancellationToken);

        protected override Task<int> ReadImpl(byte[] array, int offset, int count, CancellationToken cancellationToken)
            => _link.ReadAsync(array, offset, count, cancellationToken);

        protected override Task<bool> WaitForRemovalImpl(CancellationToken cancellationToken)
            => WaitForPresenceAsync(false, cancellationToken);

        protected override Task<bool> WaitForArrivalImpl(CancellationToken cancellationToken)
            => WaitForPresenceAsync(true, cancellationToken);

        public override void Dispose() => _link.Close();

        private async Task<bool> WaitForPresenceAsync(bool present, CancellationToken cancellationToken)
        {
            while (await IsPresentAsync(cancellationToken).ConfigureAwait(false) != present)
            {
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
            return true;
        }
    }

    /// <summary>
    /// A serial port, present while the system lists its name or its device file exists.
    /// </summary>
    internal sealed class ComPort : LinkPort
    {
        public ComPort(string name, DeviceType deviceType)
            : base(ConnectionType.Com, name, deviceType, Link.SerialPort())
        {
        }

        protected override Task<bool> IsPresentAsync(CancellationToken cancellationToken)
            => Task.FromResult(PortFactory.Default.PortNames().Contains(Name) || File.Exists(Name));
    }

    /// <summary>
    /// A Bluetooth port, present while a fresh link to its address opens.
    /// </summary>
    internal sealed class BtPort : LinkPort
    {
        public BtPort(string name, DeviceType deviceType)
            : base(ConnectionType.BlueTooth, name, deviceType, Link.BlueTooth())
        {
        }

        protected override async Task<bool> IsPresentAsync(CancellationToken cancellationToken)
        {
            var link = Link.BlueTooth();
            var result = await link.OpenAsync(Name, cancellationToken).ConfigureAwait(false);
            link.Close();
            return result.IsSuccess;
        }
    }
}
