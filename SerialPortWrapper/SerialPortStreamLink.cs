using System.IO.Ports;

namespace SerialPortWrapper;

public class SerialPortStreamLink: IStreamLink, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Ensures the read timeout is set on the port only once, on the first read or write.
    /// </summary>
    private bool readTimeoutSet = false;

    public SerialPortStreamLink(SerialPort serialPort)
    {
        this.Port = serialPort;
    }

    /// <summary>
    /// A serial port needs no connection step here, so this always reports success.
    /// </summary>
    public Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Performs one read only, so the result may show bytes still missing even when more data is on
    /// the way.
    /// </summary>
    public async Task<int> ReadAsync(byte[] array, int offset, int count, CancellationToken cancellationToken)
    {
        if (Port == null)
        {
            throw new InvalidOperationException("serialPort is null");
        }
        if (!this.readTimeoutSet)
        {
            this.Port.ReadTimeout = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;
            this.readTimeoutSet = true;
        }
        int numberOfBytesRead = await this.Port.BaseStream.ReadAsync(array, offset, count, cancellationToken).ConfigureAwait(false);
        // Returns the number of bytes not filled; example: count 8 with 3 bytes read returns 5.
        return count - numberOfBytesRead;
    }

    public async Task<bool> WriteAsync(byte[] array, int offset, int count, CancellationToken cancellationToken)
    {
        if (this.Port == null)
        {
            throw new InvalidOperationException("serialPort is null");
        }
        if (!this.readTimeoutSet)
        {
            this.Port.ReadTimeout = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;
            this.readTimeoutSet = true;
        }
        await this.Port.BaseStream.WriteAsync(array, offset, count,cancellationToken).ConfigureAwait(false);

        return true;
    }

    public ValueTask DisposeAsync()
    {
        // Disposes the port that was passed in, so the caller must not use it afterwards.
        this.Port?.Dispose();
        return ValueTask.CompletedTask;
    }

    public SerialPort? Port { get; private set; }

    public void Dispose()
    {
        DisposeAsync().AsTask().ConfigureAwait(false).GetAwaiter().GetResult();
    }
}
