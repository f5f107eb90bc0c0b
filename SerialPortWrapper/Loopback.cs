/*
 * Reads come from one attached stream and writes go to another, so two streams can be joined
 * without a device. ConnectAsync only waits three seconds and reports success, and DisposeAsync
 * only waits one second.
 */
namespace SerialPortWrapper;

public partial class Loopback : IStreamLink, IAsyncDisposable
{
    public bool RetryOnEof { get; } = true;

    /// <summary>
    /// The stream this link reads from; the caller attaches it.
    /// </summary>
    public Stream? LinkStreamWrite { get; set; }

    /// <summary>
    /// The stream this link writes to; the caller attaches it.
    /// </summary>
    public Stream? LinkStreamRead { get; set; }

    public async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        await Task.Delay(3000, cancellationToken);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        await Task.Delay(1000);
    }

    public async Task<int> ReadAsync(byte[] array, int offset, int count, CancellationToken cancellationToken)
    {
        // Polls once a second and does not check the token, so a read does not return until a
        // stream is attached.
        while (LinkStreamWrite == null)
        {
            await Task.Delay(1000);
        }
        int totalRead = 0;
        int countValue = count;
        while (count > 0 && !cancellationToken.IsCancellationRequested)
        {
            int bytesRead = await LinkStreamWrite.ReadAsync(array, offset, count, cancellationToken);
            // A zero-byte read is retried after 100 ms, because RetryOnEof is always true here.
            if (bytesRead == 0)
            {
                if (!RetryOnEof)
                {
                    break;
                }
                await Task.Delay(100);
                continue;
            }
            offset += bytesRead;
            totalRead += bytesRead;
            count -= bytesRead;
        }

        // Returns the bytes still unread. For example, count 10 with 4 read before cancellation
        // gives 6, and a full read gives 0.
        return countValue - totalRead;
    }

    public async Task<bool> WriteAsync(byte[] array, int offset, int count, CancellationToken cancellationToken)
    {
        await Task.Delay(3);

        // With no stream attached the data is dropped and true is still returned.
        if (LinkStreamRead != null)
        {
            LinkStreamRead.Write(array, offset, count);
        }

        return true;
    }

    public void Dispose()
    {
    }
}
