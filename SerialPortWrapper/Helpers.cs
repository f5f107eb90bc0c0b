namespace SerialPortWrapper;

/// <summary>
/// Byte-sequence search and comparison; the public overloads check bounds, the private ones assume
/// checked input.
/// </summary>
public static class Helpers
{
    /// <summary>
    /// Returns false instead of throwing when the compared range would run past the end of the
    /// source.
    /// </summary>
    public static bool CompareSequence(byte[] source, byte[] compareWith, int sourceStartPosition)
    {
        // Example: a 10-byte source, a 3-byte pattern and a start of 8 need 11 bytes, so this
        // returns false.
        if (source.Length < (compareWith.Length + sourceStartPosition))
        {
            return false;
        }

        for (int i = 0; i < compareWith.Length; i++)
        {
            if (source[sourceStartPosition + i] != compareWith[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reports the zero-based index of the first occurrence of the specified element in the specified array segment.
    /// </summary>
    /// <param name="buffer">The array to search.</param>
    /// <param name="value">The value to locate in buffer</param>
    /// <returns>The first index of buffer that matches value, or -1 if no occurrences of value are found.</returns>
    /// <exception cref="System.ArgumentNullException">buffer is null</exception>
    public static int IndexOf(ArraySegment<byte> buffer, byte value)
    {
        // Counts are not checked here, as an ArraySegment has already checked them.
        if (buffer.Array == null) throw new ArgumentNullException(nameof(buffer));
        return IndexOfImpl(buffer.Array, buffer.Offset, buffer.Count, value);
    }

    /// <summary>
    /// Reports the zero-based index of the first occurrence of the specified element in the specified array.
    /// </summary>
    /// <param name="buffer">The array to search.</param>
    /// <param name="value">The value to locate in buffer</param>
    /// <returns>The first index of buffer that matches value, or -1 if no occurrences of value are found.</returns>
    /// <exception cref="System.ArgumentNullException">buffer is null</exception>
    public static int IndexOf(byte[] buffer, byte value)
    {
        // The single-byte search over the whole array returns -1 for an empty array.
        ArgumentNullException.ThrowIfNull(buffer, nameof(buffer));
        return IndexOfImpl(buffer, 0, buffer.Length, value);
    }

    /// <summary>
    /// Reports the zero-based index of the first occurrence of the specified element in the specified array segment.
    /// </summary>
    /// <param name="buffer">The array to search.</param>
    /// <param name="bufferOffset">The zero-based index in buffer at which the search begins.</param>
    /// <param name="bufferLength">The length of the subarray to search, starting from bufferOffset.</param>
    /// <param name="value">The element to find in buffer.</param> 
    /// <returns>The first index of buffer that matches value, or -1 if no occurrences of value are found.</returns>
    /// <exception cref="System.ArgumentNullException">buffer is null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">bufferOffset is less than 0 -or- bufferOffset is equal to or greater than buffer length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">bufferLength is less than 0 -or- buffer length is less than the sum of bufferOffset and bufferLength</exception>
    public static int IndexOf(byte[] buffer, int bufferOffset, int bufferLength, byte value)
    {
        ArgumentNullException.ThrowIfNull(buffer, nameof(buffer));

        // An offset equal to the length is rejected even when the length is 0, so an empty buffer
        // always throws here.
        if (bufferOffset < 0 || buffer.Length <= bufferOffset) throw new ArgumentOutOfRangeException(nameof(bufferOffset));
        // Example: a length-10 buffer accepts offset 4 with a length of at most 6.
        if (bufferLength < 0 || buffer.Length < (bufferOffset + bufferLength)) throw new ArgumentOutOfRangeException(nameof(bufferLength));

        return IndexOfImpl(buffer, bufferOffset, bufferLength, value);
    }

    /// <summary>
    /// Reports the zero-based index of the first occurrence of the specified expression in the specified array segment.
    /// </summary>
    /// <param name="buffer">The array to search.</param>
    /// <param name="expression">The byte array to find in buffer.</param>
    /// <returns>The first index of buffer that matches expression found, or -1 if no occurrences of expression are found.</returns>
    /// <exception cref="System.ArgumentNullException">buffer is null</exception>
    /// <exception cref="System.ArgumentNullException">expression is null</exception>
    /// <remarks>This API doesn't use hashing for comparison and it's an O(n*m) algorithm.</remarks>
    public static int IndexOf(ArraySegment<byte> buffer, ArraySegment<byte> expression)
    {
        if (buffer.Array == null) throw new ArgumentNullException(nameof(buffer));
        if (expression.Array == null) throw new ArgumentNullException(nameof(expression));
        // Goes through the checked overload, so an empty segment throws for its offset.
        return IndexOf(buffer.Array, buffer.Offset, buffer.Count, expression.Array, expression.Offset, expression.Count);
    }

    /// <summary>
    /// Reports the zero-based index of the first occurrence of the specified expression in the specified array.
    /// </summary>
    /// <param name="buffer">The array to search.</param>
    /// <param name="expression">The byte array to find in buffer.</param>
    /// <returns>The first index of buffer that matches expression found, or -1 if no occurrences of expression are found.</returns>
    /// <exception cref="System.ArgumentNullException">buffer is null</exception>
    /// <exception cref="System.ArgumentNullException">expression is null</exception>
    /// <remarks>This API doesn't use hashing for comparison and it's an O(n*m) algorithm.</remarks>
    public static int IndexOf(byte[] buffer, byte[] expression)
    {
        ArgumentNullException.ThrowIfNull(buffer, nameof(buffer));
        ArgumentNullException.ThrowIfNull(expression, nameof(expression));

        // Calls the unchecked search directly, so empty arrays return -1 or 0 instead of throwing.
        return IndexOfImpl(buffer, 0, buffer.Length, expression, 0, expression.Length);
    }

    /// <summary>
    /// Reports the zero-based index of the first occurrence of the specified expression segment in the specified array.
    /// </summary>
    /// <param name="buffer">The array to search.</param>
    /// <param name="expression">The byte array to find in buffer.</param>
    /// <param name="expressionOffset">The zero-based index in expression at which to begin the search.</param>
    /// <param name="expressionLength">The length of the subarray to search, starting from expressionOffset.</param>
    /// <returns>The first index of buffer that matches expression found, or -1 if no occurrences of expression are found.</returns>
    /// <exception cref="System.ArgumentNullException">buffer is null</exception>
    /// <exception cref="System.ArgumentNullException">expression is null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">expressionOffset is less than 0 -or- expressionOffset is equal to or greater than expression length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">expressionLength is less than 0 -or- expression length is less than the sum of expressionOffset and expressionLength</exception>
    /// <remarks>This API doesn't use hashing for comparison and it's an O(n*m) algorithm.</remarks>
    public static int IndexOf(byte[] buffer, byte[] expression, int expressionOffset, int expressionLength)
    {
        ArgumentNullException.ThrowIfNull(buffer, nameof(buffer));
        ArgumentNullException.ThrowIfNull(expression, nameof(expression));

        // An empty expression always throws, because its offset cannot be below its length.
        if (expressionOffset < 0 || expression.Length <= expressionOffset) throw new ArgumentOutOfRangeException(nameof(expressionOffset));
        if (expressionLength < 0 || expression.Length < (expressionOffset + expressionLength)) throw new ArgumentOutOfRangeException(nameof(expressionLength));

        // The whole buffer is searched; the result is an absolute index into it.
        return IndexOfImpl(buffer, 0, buffer.Length, expression, expressionOffset, expressionLength);
    }

    /// <summary>
    /// Reports the zero-based index of the first occurrence of the specified expression in the specified array segment.
    /// </summary>
    /// <param name="buffer">The array to search.</param>
    /// <param name="bufferOffset">The zero-based index in buffer at which the search begins.</param>
    /// <param name="bufferLength">The length of the subarray to search, starting from bufferOffset.</param>
    /// <param name="expression">The byte array to find in buffer.</param>
    /// <returns>The first index of buffer that matches expression found, or -1 if no occurrences of expression are found.</returns>
    /// <exception cref="System.ArgumentNullException">buffer is null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">bufferOffset is less than 0 -or- bufferOffset is equal to or greater than buffer length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">bufferLength is less than 0 -or- buffer length is less than the sum of bufferOffset and bufferLength</exception>
    /// <exception cref="System.ArgumentNullException">expression is null</exception>
    /// <remarks>This API doesn't use hashing for comparison and it's an O(n*m) algorithm.</remarks>
    public static int IndexOf(byte[] buffer, int bufferOffset, int bufferLength, byte[] expression)
    {
        ArgumentNullException.ThrowIfNull(buffer, nameof(buffer));

        if (bufferOffset < 0 || buffer.Length <= bufferOffset) throw new ArgumentOutOfRangeException(nameof(bufferOffset));
        if (bufferLength < 0 || buffer.Length < (bufferOffset + bufferLength)) throw new ArgumentOutOfRangeException(nameof(bufferLength));

        // The expression is checked for null only after the buffer bounds checks.
        ArgumentNullException.ThrowIfNull(expression, nameof(expression));

        return IndexOfImpl(buffer, bufferOffset, bufferLength, expression, 0, expression.Length);
    }

    /// <summary>
    /// Reports the zero-based index of the first occurrence of the specified expression in the specified array segment.
    /// </summary>
    /// <param name="buffer">The byte array to search.</param>
    /// <param name="bufferOffset">The zero-based index in buffer at which the search begins.</param>
    /// <param name="bufferLength">The length of the subarray to search, starting from bufferOffset.</param>
    /// <param name="expression">The array segment to find in buffer.</param>
    /// <returns>The first index of buffer that matches expression found, or -1 if no occurrences of expression are found.</returns>
    /// <exception cref="System.ArgumentNullException">buffer is null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">bufferOffset is less than 0 -or- bufferOffset is equal to or greater than buffer length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">bufferLength is less than 0 -or- buffer length is less than the sum of bufferOffset and bufferLength</exception>
    /// <exception cref="System.ArgumentNullException">expression is null</exception>
    /// <remarks>This API doesn't use hashing for comparison and it's an O(n*m) algorithm.</remarks>
    public static int IndexOf(byte[] buffer, int bufferOffset, int bufferLength, ArraySegment<byte> expression)
    {
        ArgumentNullException.ThrowIfNull(buffer, nameof(buffer));

        if (bufferOffset < 0 || buffer.Length <= bufferOffset) throw new ArgumentOutOfRangeException(nameof(bufferOffset));
        if (bufferLength < 0 || buffer.Length < (bufferOffset + bufferLength)) throw new ArgumentOutOfRangeException(nameof(bufferLength));
        if (expression.Array == null) throw new ArgumentNullException(nameof(expression));
        // Checked again in the full overload, so empty segments throw there.
        return IndexOf(buffer, bufferOffset, bufferLength, expression.Array, expression.Offset, expression.Count);
    }

    /// <summary>
    /// Reports the zero-based index of the first occurrence of the specified expression in the specified array segment.
    /// </summary>
    /// <param name="buffer">The array to search.</param>
    /// <param name="expression">The byte array to find in buffer.</param>
    /// <param name="expressionOffset">The zero-based index in expression at which to begin the search.</param>
    /// <param name="expressionLength">The length of the subarray to search, starting from expressionOffset.</param>
    /// <returns>The first index of buffer that matches expression found, or -1 if no occurrences of expression are found.</returns>
    /// <exception cref="System.ArgumentNullException">buffer is null</exception>
    /// <exception cref="System.ArgumentNullException">expression is null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">expressionOffset is less than 0 -or- expressionOffset is equal to or greater than expression length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">expressionLength is less than 0 -or- expression length is less than the sum of expressionOffset and expressionLength</exception>
    /// <remarks>This API doesn't use hashing for comparison and it's an O(n*m) algorithm.</remarks>
    public static int IndexOf(ArraySegment<byte> buffer, byte[] expression, int expressionOffset, int expressionLength)
    {
        if (buffer.Array == null) throw new ArgumentNullException(nameof(buffer));
        ArgumentNullException.ThrowIfNull(expression, nameof(expression));

        if (expressionOffset < 0 || expression.Length <= expressionOffset) throw new ArgumentOutOfRangeException(nameof(expressionOffset));
        if (expressionLength < 0 || expression.Length < (expressionOffset + expressionLength)) throw new ArgumentOutOfRangeException(nameof(expressionLength));

        // Searches only the segment's range; the returned index counts from the start of the
        // underlying array.
        return IndexOf(buffer.Array, buffer.Offset, buffer.Count, expression, expressionOffset, expressionLength);
    }

    /// <summary>
    /// Reports the zero-based index of the first occurrence of the specified expression in the specified array segment.
    /// </summary>
    /// <param name="buffer">The array to search.</param>
    /// <param name="bufferOffset">The zero-based index in buffer at which the search begins.</param>
    /// <param name="bufferLength">The length of the subarray to search, starting from bufferOffset.</param>
    /// <param name="expression">The byte array to find in buffer.</param>
    /// <param name="expressionOffset">The zero-based index in expression at which to begin the search.</param>
    /// <param name="expressionLength">The length of the subarray to search, starting from expressionOffset.</param>
    /// <returns>The first index of the subarray of buffer enumerated from expressionOffset position that matches expression found, or -1 if no occurrences of expression are found.</returns>
    /// <exception cref="System.ArgumentNullException">buffer is null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">bufferOffset is less than 0 -or- bufferOffset is equal to or greater than buffer length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">bufferLength is less than 0 -or- buffer length is less than the sum of bufferOffset and bufferLength</exception>
    /// <exception cref="System.ArgumentNullException">expression is null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">expressionOffset is less than 0 -or- expressionOffset is equal to or greater than expression length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">expressionLength is less than 0 -or- expression length is less than the sum of expressionOffset and expressionLength</exception>
    /// <remarks>This API doesn't use hashing for comparison and it's an O(n*m) algorithm.</remarks>
    public static int IndexOf(byte[] buffer, int bufferOffset, int bufferLength, byte[] expression, int expressionOffset, int expressionLength)
    {
        ArgumentNullException.ThrowIfNull(buffer, nameof(buffer));

        // Every range must be checked before the unchecked search, which indexes the arrays
        // directly.
        if (bufferOffset < 0 || buffer.Length <= bufferOffset) throw new ArgumentOutOfRangeException(nameof(bufferOffset));
        if (bufferLength < 0 || buffer.Length < (bufferOffset + bufferLength)) throw new ArgumentOutOfRangeException(nameof(bufferLength));

        ArgumentNullException.ThrowIfNull(expression, nameof(expression));

        if (expressionOffset < 0 || expression.Length <= expressionOffset) throw new ArgumentOutOfRangeException(nameof(expressionOffset));
        if (expressionLength < 0 || expression.Length < (expressionOffset + expressionLength)) throw new ArgumentOutOfRangeException(nameof(expressionLength));

        // The returned index counts from the start of the buffer, not from bufferOffset.
        return IndexOfImpl(buffer, bufferOffset, bufferLength, expression, expressionOffset, expressionLength);
    }

    /// <summary>
    /// Reports the zero-based index of the first occurrence of the specified expression in the specified array segment.
    /// Assumes parameters are valid and bound checked.
    /// </summary>
    /// <param name="buffer">The array to search.</param>
    /// <param name="bufferOffset">The zero-based index in buffer at which the search begins.</param>
    /// <param name="bufferLength">The length of the subarray to search, starting from bufferOffset.</param>
    /// <param name="expression">The byte array to find in buffer.</param>
    /// <param name="expressionOffset">The zero-based index in expression at which to begin the search.</param>
    /// <param name="expressionLength">The length of the subarray to search, starting from expressionOffset.</param>
    /// <returns>The first index of the subarray of buffer enumerated from expressionOffset position that matches expression found, or -1 if no occurrences of expression are found.</returns>
    /// <remarks>
    /// This API doesn't use hashing for comparison and it's an O(n*m) algorithm.
    /// Assumes parameters are valid and bound checked.
    /// </remarks>
    private static int IndexOfImpl(byte[] buffer, int bufferOffset, int bufferLength, byte[] expression, int expressionOffset, int expressionLength)
    {
        // A pattern longer than the searched range can never match.
        if (bufferLength < expressionLength)
        {
            return -1;
        }

        int bufferEnd = bufferOffset + bufferLength;
        // Stops while a full pattern still fits; example: a range of 10 and a pattern of 3 try
        // positions offset+0 through offset+7.
        for (int index = bufferOffset; (index + expressionLength) <= bufferEnd; ++index)
        {
            if (UnsafeEquals(buffer, index, expression, expressionOffset, expressionLength))
            {
                // An empty pattern matches at once and returns bufferOffset.
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Reports the zero-based index of the first occurrence of the specified element in the specified array.
    /// Assumes parameters are valid and bound checked.
    /// </summary>
    /// <param name="buffer">The array to search.</param>
    /// <param name="bufferOffset">The zero-based index in buffer at which the search begins.</param>
    /// <param name="bufferLength">The length of the subarray to search, starting from bufferOffset.</param>
    /// <param name="value">The element to find in buffer.</param>
    /// <returns>The first index of buffer that matches value, or -1 if no occurrences of value are found.</returns>
    private static int IndexOfImpl(byte[] buffer, int bufferOffset, int bufferLength, byte value)
    {
        int index = bufferOffset;
        // The end is exclusive: offset plus length.
        for (int iterLength = bufferOffset + bufferLength; index < iterLength; ++index)
        {
            if (buffer[index] == value)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Compares two ranges byte by byte; both must pass the same bounds rules as IndexOf, so an
    /// empty array throws.
    /// </summary>
    public static bool Equals(byte[] array1, int offset1, int count1, byte[] array2, int offset2, int count2)
    {
        ArgumentNullException.ThrowIfNull(array1, nameof(array1));
        if (offset1 < 0 || array1.Length <= offset1) throw new ArgumentOutOfRangeException(nameof(offset1));
        if (count1 < 0 || array1.Length < (offset1 + count1)) throw new ArgumentOutOfRangeException(nameof(count1));
        ArgumentNullException.ThrowIfNull(array2, nameof(array2));
        if (offset2 < 0 || array2.Length <= offset2) throw new ArgumentOutOfRangeException(nameof(offset2));
        if (count2 < 0 || array2.Length < (offset2 + count2)) throw new ArgumentOutOfRangeException(nameof(count2));

        // Ranges of different length are never equal, and no bytes are read.
        if (count1 != count2)
        {
            return false;
        }

        return UnsafeEquals(array1, offset1, array2, offset2, count1);
    }

    /// <summary>
    /// Performs no bounds checks; callers must make sure both ranges fit.
    /// </summary>
    private static bool UnsafeEquals(byte[] array1, int offset1, byte[] array2, int offset2, int length)
    {
        for (var i = 0; i < length; i++)
        {
            if (array1[offset1++] != array2[offset2++])
            {
                return false;
            }
        }

        return true;
    }
}
