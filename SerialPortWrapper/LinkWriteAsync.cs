namespace SerialPortWrapper;

public static class LinkWriteAsync
{
    /// <summary>
    /// Writes data from buffer at once
    /// </summary>
    /// <param name="link">Target link</param>
    /// <param name="array">The buffer to write</param>
    /// <param name="cancellationToken">CancellationToken to cancel task</param>
    /// <returns>Write result</returns>
    public static Task<bool> WriteAsync(this ILink link, byte[] array, CancellationToken cancellationToken)
    {
        // Writes the whole array in one call.
        return link.WriteAsync(array, 0, array.Length, cancellationToken);
    }

    /// <summary>
    /// Writes data from buffer at once
    /// </summary>
    /// <param name="link">Target link</param>
    /// <param name="arraySegment">The buffer to write</param>
    /// <param name="cancellationToken">CancellationToken to cancel task</param>
    /// <returns>Write result</returns>
    public static Task<bool> WriteAsync(this ILink link, ArraySegment<byte> arraySegment, CancellationToken cancellationToken)
    {
        // The array must not be null; a default segment will fail inside the link.
        return link.WriteAsync(arraySegment.Array!, arraySegment.Offset, arraySegment.Count, cancellationToken);
    }

    /// <summary>
    /// Writes data from buffer at once
    /// </summary>
    /// <param name="link">Target link</param>
    /// <param name="array">The buffer to write</param>
    /// <param name="timeout">Timeout for operation</param>
    /// <param name="cancellationToken">CancellationToken to cancel task</param>
    /// <returns>Write result</returns>
    public static Task<bool> WriteAsync(this ILink link, byte[] array, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The timeout is accepted but not applied; only the token can stop the write.
        return link.WriteAsync(array, 0, array.Length, cancellationToken);
    }

    /// <summary>
    /// Writes data from buffer at once
    /// </summary>
    /// <param name="link">Target link</param>
    /// <param name="array">The buffer to write</param>
    /// <param name="offset">Start position in buffer</param>
    /// <param name="count">Amount of bytes to write</param>
    /// <param name="timeout">Timeout for operation</param>
    /// <param name="cancellationToken">CancellationToken to cancel task</param>
    /// <returns>Write result</returns>
    public static Task<bool> WriteAsync(this ILink link, byte[] array, int offset, int count, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The timeout is not applied here either; wrap the call in ExecuteWithTimeoutAsync to
        // enforce one.
        return link.WriteAsync(array, offset, count, cancellationToken);
    }

    /// <summary>
    /// Writes data from buffer at once
    /// </summary>
    /// <param name="link">Target link</param>
    /// <param name="arraySegment">The buffer to write</param>
    /// <param name="timeout">Timeout for operation</param>
    /// <param name="cancellationToken">CancellationToken to cancel task</param>
    /// <returns>Write result</returns>
    public static Task<bool> WriteAsync(this ILink link, ArraySegment<byte> arraySegment, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The timeout is ignored, as in the other timeout overloads.
        return link.WriteAsync(arraySegment.Array!, arraySegment.Offset, arraySegment.Count, cancellationToken);
    }
}
