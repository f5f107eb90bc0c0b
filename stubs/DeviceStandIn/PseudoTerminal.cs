// Part of the device stand-in (see Device.cs): the device's end of a serial line. A pseudo-terminal
// from libc stands in for the serial cable; its slave side is what the updater opens as a port.
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace DeviceStandIn;

public sealed class PseudoTerminal : IDisposable
{
    private const short PollIn = 1;

    private readonly int _master;
    private readonly int _slave;
    private readonly string _linkPath;
    private readonly Channel<byte[]> _input = Channel.CreateUnbounded<byte[]>();
    private readonly CancellationTokenSource _stop = new CancellationTokenSource();

    public PseudoTerminal(string linkPath)
    {
        if (openpty(out _master, out _slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
        {
            throw new IOException($"openpty failed: {Marshal.GetLastPInvokeError()}");
        }
        // Raw mode, so nothing the device writes is echoed back to it before the port is opened.
        var termios = new byte[256];
        tcgetattr(_slave, termios);
        cfmakeraw(termios);
        tcsetattr(_slave, 0, termios);
        _linkPath = linkPath;
        File.Delete(linkPath);
        File.CreateSymbolicLink(linkPath, Marshal.PtrToStringAnsi(ttyname(_slave)));
        Task.Run(Pump);
    }

    /// <summary>
    /// What the other side writes to the port, in the pieces it arrived in; completed once disposed.
    /// </summary>
    public ChannelReader<byte[]> Input => _input.Reader;

    /// <summary>
    /// Runs until disposed; the slave side stays open meanwhile, so the port can be closed and
    /// opened again.
    /// </summary>
    private void Pump()
    {
        var buffer = new byte[4096];
        var poll = new PollFd { Fd = _master, Events = PollIn };
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                if (Poll(ref poll, 1, 100) <= 0)
                {
                    continue;
                }
                var count = (int)read(_master, buffer, buffer.Length);
                if (count > 0)
                {
                    _input.Writer.TryWrite(buffer[..count]);
                }
            }
        }
        finally
        {
            _input.Writer.TryComplete();
            close(_slave);
            close(_master);
        }
    }

    public Task WriteAsync(byte[] bytes)
    {
        for (var offset = 0; offset < bytes.Length;)
        {
            var count = (int)write(_master, bytes[offset..], bytes.Length - offset);
            if (count < 0)
            {
                throw new IOException($"write failed: {Marshal.GetLastPInvokeError()}");
            }
            offset += count;
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _stop.Cancel();
        File.Delete(_linkPath);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc.so.6", SetLastError = true)]
    private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr window);

    [DllImport("libc.so.6")]
    private static extern IntPtr ttyname(int fd);

    [DllImport("libc.so.6")]
    private static extern int tcgetattr(int fd, byte[] termios);

    [DllImport("libc.so.6")]
    private static extern void cfmakeraw(byte[] termios);

    [DllImport("libc.so.6")]
    private static extern int tcsetattr(int fd, int actions, byte[] termios);

    [DllImport("libc.so.6", EntryPoint = "poll", SetLastError = true)]
    private static extern int Poll(ref PollFd fd, uint count, int timeout);

    [DllImport("libc.so.6", SetLastError = true)]
    private static extern nint read(int fd, byte[] buffer, nint count);

    [DllImport("libc.so.6", SetLastError = true)]
    private static extern nint write(int fd, byte[] buffer, nint count);

    [DllImport("libc.so.6")]
    private static extern int close(int fd);
}
