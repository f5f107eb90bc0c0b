// Stand-in for the device (and its Bluetooth module) that the firmware updater talks to. It answers
// the device's text commands, runs a YMODEM receiver and keeps what it received in a file. It is
// reached through a pseudo-terminal whose slave side is published at a path (serial), or through a
// loopback TCP port that the InTheHand.Net stand-in connects to (Bluetooth). Tests start it
// in-process; Program.cs starts it from the command line.
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace DeviceStandIn;

public sealed class Device : IDisposable
{
    private readonly DeviceOptions _options;
    private readonly CancellationTokenSource _stop = new CancellationTokenSource();
    private PseudoTerminal _terminal;
    private TcpListener _listener;

    public Device(DeviceOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Opens a pseudo-terminal and links its slave side at linkPath, the serial port's name.
    /// </summary>
    public void StartSerial(string linkPath)
    {
        _terminal = new PseudoTerminal(linkPath);
        _ = RunAsync(_terminal.Input, _terminal.WriteAsync);
    }

    /// <summary>
    /// Listens on a loopback TCP port (0 picks a free one) and returns it; each connection is a
    /// Bluetooth link to the device.
    /// </summary>
    public int StartBluetooth(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync(_listener);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
        _terminal?.Dispose();
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception)
            {
                return;
            }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var input = Channel.CreateUnbounded<byte[]>();
            var session = RunAsync(input.Reader, bytes => stream.WriteAsync(bytes, _stop.Token).AsTask());
            try
            {
                var buffer = new byte[4096];
                int count;
                while ((count = await stream.ReadAsync(buffer, _stop.Token)) > 0)
                {
                    input.Writer.TryWrite(buffer[..count]);
                }
            }
            catch (Exception)
            {
            }
            input.Writer.TryComplete();
            await session;
        }
    }

    private async Task RunAsync(ChannelReader<byte[]> input, Func<byte[], Task> write)
    {
        try
        {
            await new DeviceSession(_options, input, write).RunAsync(_stop.Token);
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or SocketException)
        {
        }
    }
}
