namespace SerialPortWrapper;

public static class LinkReadUntilAsync
{
    /// <summary>
    /// ReadUntilAsync is a wrapper around the standard ReadAsync method that will continue to read until the
    /// specified value is reached or the end of the stream is reached.
    /// </summary>
    /// <param name="link">The link to read from</param>
    /// <param name="expected">The value to read until</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task<byte[]?> ReadUntilAsync(this ILink link, byte expected, CancellationToken cancellationToken)
    {
        return ReadUntilAsyncImpl(link, (x) => Helpers.IndexOf(x.buffer, x.index, x.length, expected) >= 0, Timeout.InfiniteTimeSpan, cancellationToken);
    }
    /// <summary>
    /// ReadUntilAsync is a wrapper around the standard ReadAsync method that will continue to read until the
    /// specified value is reached or the end of the stream is reached.
    /// </summary>
    /// <param name="link">The link to read from</param>
    /// <param name="expected">The value to read until</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task<byte[]?> ReadUntilAsync(this ILink link, byte[] expected, CancellationToken cancellationToken)
    {
        return ReadUntilAsyncImpl(link, (x) => Helpers.IndexOf(x.buffer, x.index, x.length, expected) >= 0, Timeout.InfiniteTimeSpan, cancellationToken);
    }

    /// <summary>
    /// ReadUntilAsync is a wrapper around the standard ReadAsync method that will continue to read until the
    /// specified value is reached, the specified timeout is reached or the end of the stream is reached.
    /// </summary>
    /// <param name="link">The link to read from</param>
    /// <param name="expected">The value to read until</param>
    /// <param name="timeout">The timeout</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task<byte[]?> ReadUntilAsync(this ILink link, byte expected, TimeSpan timeout, CancellationToken cancellationToken)
    {
        return ReadUntilAsyncImpl(link, (x) => Helpers.IndexOf(x.buffer, x.index, x.length, expected) >= 0, timeout, cancellationToken);
    }

    /// <summary>
    /// ReadUntilAsync is a wrapper around the standard ReadAsync method that will continue to read until the
    /// specified value is reached, the specified timeout is reached or the end of the stream is reached.
    /// </summary>
    /// <param name="link">The link to read from</param>
    /// <param name="expected">The value to read until</param>
    /// <param name="timeout">The timeout</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task<byte[]?> ReadUntilAsync(this ILink link, byte[] expected, TimeSpan timeout, CancellationToken cancellationToken)
    {
        return ReadUntilAsyncImpl(link, (x) => Helpers.IndexOf(x.buffer, x.index, x.length, expected) >= 0, timeout, cancellationToken);
    }

    /// <summary>
    /// ReadUntilAsync is a wrapper around the standard ReadAsync method that will continue to read until the
    /// specified predicate returns true or the end of the stream is reached.
    /// </summary>
    /// <param name="link">The link to read from</param>
    /// <param name="predicate">The predicate to call; the first byte array is the data read, the second parameter is the index of the first byte in the data, the third parameter is the length of the data</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task<byte[]?> ReadUntilAsync(this ILink link, Func<(byte[] buffer, int index, int length), bool> predicate, CancellationToken cancellationToken)
    {
        return ReadUntilAsyncImpl(link, predicate, Timeout.InfiniteTimeSpan, cancellationToken);
    }

    /// <summary>
    /// ReadUntilAsync is a wrapper around the standard ReadAsync method that will continue to read until the
    /// specified predicate returns true, the specified timeout is reached or the end of the stream is reached.
    /// </summary>
    /// <param name="link">The link to read from</param>
    /// <param name="predicate">The predicate to call; the first byte array is the data read, the second parameter is the index of the first byte in the data, the third parameter is the length of the data</param>
    /// <param name="timeout">The timeout</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static Task<byte[]?> ReadUntilAsync(this ILink link, Func<(byte[] buffer, int index, int length), bool> predicate, TimeSpan timeout, CancellationToken cancellationToken)
    {
        return ReadUntilAsyncImpl(link, predicate, timeout, cancellationToken);
    }

    /// <summary>
    /// ReadUntilAsync is a wrapper around the standard ReadAsync method that will continue to read until the
    /// specified predicate returns true, the specified timeout is reached or the end of the stream is reached.
    /// </summary>
    /// <param name="link">The link to read from</param>
    /// <param name="predicate">The predicate to call; the first byte array is the data read, the second parameter is the index of the first byte in the data, the third parameter is the length of the data</param>
    /// <param name="timeout">The timeout</param>
    /// <param name="cancellationToken">The cancellation token</param>
    private static async Task<byte[]?> ReadUntilAsyncImpl(ILink link, Func<(byte[] buffer, int index, int length), bool> predicate, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Completed exactly once by whichever comes first: a match, the timeout, cancellation or a
        // reader failure; later attempts are ignored.
        TaskCompletionSource<byte[]?> completion = new TaskCompletionSource<byte[]?>();
        Timer? timer = null;
        CancellationTokenRegistration cancellationTokenRegistration = default;
        using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            // A zero, negative or infinite timeout creates no timer, so only a match, cancellation
            // or failure can end the wait.
            if (timeout > TimeSpan.Zero)
            {
                // Timeout completes with null rather than throwing, so callers cannot tell it
                // apart from cancellation or a failure.
                timer = new Timer((x) => (x as TaskCompletionSource<byte[]?>)?.TrySetResult(null), completion, timeout, Timeout.InfiniteTimeSpan);
            }
            if (cancellationToken.CanBeCanceled)
            {
                cancellationTokenRegistration = cancellationToken.Register((x) => (x as TaskCompletionSource<byte[]?>)!.TrySetResult(null), completion);
            }

            // Deliberately not awaited; the result arrives through the completion source, and the
            // reader is cancelled once the wait ends.
            ReceiveDataAsync(completion, link, predicate, readCancellation.Token);

            return await completion.Task.ConfigureAwait(false);
        }
        finally
        {
            // Stop the reader, and dispose the registration and timer so neither can fire after
            // the method has returned.
            readCancellation.Cancel();
            await cancellationTokenRegistration.DisposeAsync();
            if (timer != null)
            {
                await timer.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// ReceiveDataAsync is a wrapper around the standard ReadAsync method that will continue to read until the
    /// specified predicate returns true or the end of the stream is reached.
    /// </summary>
    /// <param name="completion">The completion source to complete when the predicate returns true</param>
    /// <param name="link">The link to read from</param>
    /// <param name="predicate">The predicate to call; the first byte array is the data read, the second parameter is the index of the first byte in the data, the third parameter is the length of the data</param>
    /// <param name="cancellationToken">The cancellation token</param>
    private static async Task ReceiveDataAsync(TaskCompletionSource<byte[]?> completion, ILink link, Func<(byte[] buffer, int index, int length), bool> predicate, CancellationToken cancellationToken)
    {
        try
        {
            // Starts at 1024 bytes and doubles whenever it fills, so the whole response stays
            // contiguous for the predicate.
            var buffer = new byte[1024];
            var read = 0;
            var remaining = buffer.Length;
            while (!cancellationToken.IsCancellationRequested)
            {
                var count = await link.ReadAsync(buffer, read, remaining, cancellationToken).ConfigureAwait(false);
                // ILink reports the bytes read, or -1 when the link fails.
                read += count;
                remaining -= count;
                // The predicate always sees the data from index 0, so a marker is found anywhere
                // in what has been collected so far.
                if (read >= 0 && predicate.Invoke((buffer, 0, read)))
                {
                    if (buffer.Length != read)
                    {
                        // Trims the result to exactly the bytes collected.
                        Array.Resize(ref buffer, read);
                    }
                    completion.TrySetResult(buffer);
                    return;
                }
                if (remaining == 0)
                {
                    // Example: with 1024 bytes read and none remaining, the buffer grows to 2048
                    // and 1024 bytes are free again.
                    Array.Resize(ref buffer, buffer.Length * 2);
                    remaining = buffer.Length - read;
                }
            }
        }
        catch (OperationCanceledException)
        {
            completion.TrySetResult(null);
        }
        catch (Exception)
        {
            completion.TrySetResult(null);
        }
        finally
        {
            // Guarantees completion when the loop ends through cancellation; after a success this
            // has no effect.
            completion.TrySetResult(null);
        }
    }
}
