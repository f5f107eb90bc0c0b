namespace SerialPortWrapper;

public static class LinkReadAsync
{
    /// <summary>
    /// Reads data from the link at once
    /// </summary>
    public static Task<int> ReadAsync(this ILink link, byte[] array, CancellationToken cancellationToken) 
    {
        // Returns the bytes read, or -1 when the link fails.
        return link.ReadAsync(array, 0, array.Length, cancellationToken);
    }

    /// <summary>
    /// Reads data from the link at once
    /// </summary>
    public static Task<int> ReadAsync(this ILink link, ArraySegment<byte> arraySegment, CancellationToken cancellationToken)
    {
        // The array must not be null; a default segment will fail inside the link.
        return link.ReadAsync(arraySegment.Array!, arraySegment.Offset, arraySegment.Count, cancellationToken);
    }
}
