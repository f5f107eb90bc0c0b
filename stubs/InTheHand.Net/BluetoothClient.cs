// Stand-in for the Bluetooth radio and stack: instead of a radio link, Connect opens a TCP connection
// to the host:port in the BLUETOOTH_STANDIN_ENDPOINT environment variable, where the device stand-in
// listens on a loopback port.
using System.Net.Sockets;

namespace InTheHand.Net.Sockets
{
    public sealed class BluetoothClient : IDisposable
    {
        public const string EndpointVariable = "BLUETOOTH_STANDIN_ENDPOINT";

        private TcpClient _client;

        public bool Connected => _client?.Connected ?? false;

        public BluetoothEndPoint RemoteEndPoint { get; private set; }

        public void Connect(BluetoothEndPoint remoteEndPoint)
        {
            var setting = Environment.GetEnvironmentVariable(EndpointVariable)
                ?? throw new InvalidOperationException($"{EndpointVariable} is not set.");
            var separator = setting.LastIndexOf(':');
            var client = new TcpClient();
            try
            {
                client.Connect(setting[..separator], int.Parse(setting[(separator + 1)..]));
            }
            catch
            {
                client.Dispose();
                throw;
            }
            _client = client;
            RemoteEndPoint = remoteEndPoint;
        }

        public NetworkStream GetStream() => _client.GetStream();

        public void Close() => _client?.Close();

        public void Dispose() => _client?.Dispose();
    }
}
