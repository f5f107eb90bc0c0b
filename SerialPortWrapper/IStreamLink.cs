namespace SerialPortWrapper;

/// <summary>
/// Read returns the count of bytes not yet filled; write returns true once the data has been handed
/// to the transport.
/// </summary>
public interface IStreamLink : IDisposable, IAsyncDisposable
{
    public Task<bool> ConnectAsync(CancellationToken cancellationToken);
    public Task<int> ReadAsync(byte[] array, int offset, int count, CancellationToken cancellationToken);
    public Task<bool> WriteAsync(byte[] array, int offset, int count, CancellationToken cancellationToken);
}
