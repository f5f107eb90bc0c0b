/*
 * A TCP link over IPv4 that opens a TcpClient in ConnectAsync and then reads and writes through
 * its NetworkStream. ReadAsync and WriteAsync throw until a connect succeeds, and whichever runs
 * first sets a 3000 ms read timeout. DisposeAsync releases the stream and then the client and
 * clears both, and Dispose blocks on it.
 */
using System.Net;
using System.Net.Sockets;

namespace SerialPortWrapper;

public partial class NetworkStreamLink : IStreamLink, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Shared by ReadAsync and WriteAsync so the read timeout is assigned only once per link.
    /// </summary>
    private bool readTimeoutSet = false;

    public bool RetryOnEof { get; }

    public NetworkStreamLink(EndPoint remote, bool retryOnEof = true)
    {
        Remote = remote;
        RetryOnEof = retryOnEof;
    }

    public EndPoint Remote { get; }

    public TcpClient? TcpClient { get; private set; }

    public NetworkStream? NetworkStream { get; private set; }

    public async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        TcpClient = new TcpClient(AddressFamily.InterNetwork);
        // Leaves Nagle's algorithm on, so small writes may be coalesced before sending.
        TcpClient.Client.NoDelay = false;
        try
        {
            if (Remote is IPEndPoint ipEndPoint)
            {
                await TcpClient.ConnectAsync(ipEndPoint.Address, ipEndPoint.Port, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Any EndPoint that is not an IPEndPoint connects through the underlying socket.
                await TcpClient.Client.ConnectAsync(Remote, cancellationToken).ConfigureAwait(false);
            }
            NetworkStream = TcpClient.GetStream();
            return true;
        }
        catch
        {
            // Any connect failure, cancellation included, gives false. NetworkStream then stays
            // null, so later reads and writes still throw.
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (this.NetworkStream != null)
        {
            await this.NetworkStream.DisposeAsync();
            this.NetworkStream = null;
        }
        if (this.TcpClient != null)
        {
            this.TcpClient.Dispose();
            this.TcpClient = null;
        }
    }

    public async Task<int> ReadAsync(byte[] array, int offset, int count, CancellationToken cancellationToken)
    {
        if (NetworkStream == null)
        {
            throw new InvalidOperationException("NetworkStream is null");
        }
        if (!this.readTimeoutSet)
        {
            this.NetworkStream.ReadTimeout = 3000;
            this.readTimeoutSet = true;
        }
        // With RetryOnEof set, a closed peer returns 0 repeatedly and the loop asks again every
        // 100 ms until cancellation.
        while (count > 0 && !cancellationToken.IsCancellationRequested)
        {
            int bytesRead = await NetworkStream.ReadAsync(array, offset, count, cancellationToken).ConfigureAwait(false);
            if (bytesRead == 0)
            {
                if (!RetryOnEof)
                {
                    break;
                }
                await Task.Delay(100).ConfigureAwait(false);
                continue;
            }
            offset += bytesRead;
            count -= bytesRead;
        }
        // Returns the bytes not yet read: 0 after a full read, or the remainder when cancelled or
        // stopped at end of stream.
        return count;
    }

    public async Task<bool> WriteAsync(byte[] array, int offset, int count, CancellationToken cancellationToken)
    {
        if (NetworkStream == null)
        {
            throw new InvalidOperationException("NetworkStream is null");
        }
        if (!this.readTimeoutSet)
        {
            this.NetworkStream.ReadTimeout = 3000;
            this.readTimeoutSet = true;
        }
        await NetworkStream.WriteAsync(array, offset, count, cancellationToken).ConfigureAwait(false);
        // True only means the write completed; a failed write surfaces as an exception.
        return true;
    }

    public void Dispose()
    {
        DisposeAsync().AsTask().ConfigureAwait(false).GetAwaiter().GetResult();
    }
}
