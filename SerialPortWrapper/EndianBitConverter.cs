using System.Text;

namespace SerialPortWrapper;

/// <summary>
/// Converts values to and from big-endian byte order, whatever the byte order of the host.
/// </summary>
public static class EndianBitConverter
{
    static EndianBitConverter()
    {
        // Captured once, so every conversion swaps on little-endian hosts and passes values
        // through on big-endian ones.
        IsLittleEndian = BitConverter.IsLittleEndian;
    }

    public static bool IsLittleEndian
    {
        get;
    }

    /// <summary>
    /// Returns the specified int value converted to an array of bytes.
    /// </summary>
    /// <param name="value">The value.</param>
    public static byte[] GetBytes(int value)
    {
        // Swaps the value first so the host-order bytes come out big-endian; example: 0x01020304
        // gives 01 02 03 04.
        return BitConverter.GetBytes(IsLittleEndian ? Bytes.Swap(value) : value);
    }

    /// <summary>
    /// Returns the specified uint value converted to an array of bytes.
    /// </summary>
    /// <param name="value">The value.</param>
    public static byte[] GetBytes(uint value)
    {
        return BitConverter.GetBytes(IsLittleEndian ? Bytes.Swap(value) : value);
    }

    /// <summary>
    /// Returns the specified short value converted to an array of bytes.
    /// </summary>
    /// <param name="value">The value.</param>
    public static byte[] GetBytes(short value)
    {
        return BitConverter.GetBytes(IsLittleEndian ? Bytes.Swap(value) : value);
    }

    /// <summary>
    /// Returns the specified ushort value converted to an array of bytes.
    /// </summary>
    /// <param name="value">The value.</param>
    public static byte[] GetBytes(ushort value)
    {
        return BitConverter.GetBytes(IsLittleEndian ? Bytes.Swap(value) : value);
    }

    /// <summary>
    /// Returns the specified long value converted to an array of bytes.
    /// </summary>
    /// <param name="value">The value.</param>
    public static byte[] GetBytes(long value)
    {
        return BitConverter.GetBytes(IsLittleEndian ? Bytes.Swap(value) : value);
    }

    /// <summary>
    /// Returns the specified ulong value converted to an array of bytes.
    /// </summary>
    /// <param name="value">The value.</param>
    public static byte[] GetBytes(ulong value)
    {
        return BitConverter.GetBytes(IsLittleEndian ? Bytes.Swap(value) : value);
    }

    /// <summary>
    /// Returns the specified float value converted to an array of bytes.
    /// </summary>
    /// <param name="value">The value.</param>
    public static byte[] GetBytes(float value)
    {
        // Floating-point values are reversed as bytes because the swap helpers handle integers
        // only.
        var bytes = BitConverter.GetBytes(value);
        if (IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return bytes;
    }

    /// <summary>
    /// Returns the specified double value converted to an array of bytes.
    /// </summary>
    /// <param name="value">The value.</param>
    public static byte[] GetBytes(double value)
    {
        var bytes = BitConverter.GetBytes(value);
        if (IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return bytes;
    }

    /// <summary>
    /// Returns the specified string value converted to an array of bytes.
    /// </summary>
    /// <param name="value">The value.</param>
    public static byte[] GetBytes(string value)
    {
        // Characters outside ASCII are replaced by the encoder's fallback character.
        return Encoding.ASCII.GetBytes(value);
    }


    /// <summary>
    /// Returns a uint converted from bytes in the array.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    /// <param name="position">The position to start.</param>
    public static uint ToUInt32(byte[] bytes, int position = 0)
    {
        // Reads in host order and then swaps; needs at least 4 bytes from the given position.
        var value = BitConverter.ToUInt32(bytes, position);
        return IsLittleEndian ? Bytes.Swap(value) : value;
    }

    /// <summary>
    /// Returns an int converted from bytes in the array.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    /// <param name="position">The position to start.</param>
    public static int ToInt32(byte[] bytes, int position = 0)
    {
        var value = BitConverter.ToInt32(bytes, position);
        return IsLittleEndian ? Bytes.Swap(value) : value;
    }

    /// <summary>
    /// Returns a ushort converted from bytes in the array.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    /// <param name="position">The position to start.</param>
    public static ushort ToUInt16(byte[] bytes, int position = 0)
    {
        var value = BitConverter.ToUInt16(bytes, position);
        return IsLittleEndian ? Bytes.Swap(value) : value;
    }

    /// <summary>
    /// Returns a short converted from bytes in the array.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    /// <param name="position">The position to start.</param>
    public static short ToInt16(byte[] bytes, int position = 0)
    {
        var value = BitConverter.ToInt16(bytes, position);
        return IsLittleEndian ? Bytes.Swap(value) : value;
    }


    /// <summary>
    /// Returns a ulong converted from bytes in the array.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    /// <param name="position">The position to start.</param>
    public static ulong ToUInt64(byte[] bytes, int position = 0)
    {
        var value = BitConverter.ToUInt64(bytes, position);
        return IsLittleEndian ? Bytes.Swap(value) : value;
    }

    /// <summary>
    /// Returns a long converted from bytes in the array.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    /// <param name="position">The position to start.</param>
    public static long ToInt64(byte[] bytes, int position = 0)
    {
        var value = BitConverter.ToInt64(bytes, position);
        return IsLittleEndian ? Bytes.Swap(value) : value;
    }

    /// <summary>
    /// Converts the byte array to hex string.
    /// </summary>
    /// <param name="bytes">The bytes.</param>
    /// <returns>The hex string</returns>
    /// <example>
    /// EndianBitConverter.ToHexString(new byte[] { 0x01, 0x02, 255 }) yields "0x0102FF".
    /// Useful for visualization of Bluetooth device addresses etc.
    /// </example>
    public static string ToHexString(byte[] bytes)
    {
        // An empty array gives an empty string with no prefix.
        if (bytes.Length == 0) return string.Empty;
        var value = BitConverter.ToString(bytes).Replace("-", "");
        return "0x" + value;
    }

    /// <summary>
    /// Returns a float converted from 4 bytes in the array.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    public static float ToSingle(byte[] bytes)
    {
        // Reverses the caller's array in place, so the same array must not be decoded twice, and
        // only the first 4 bytes after reversal are used.
        if (IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return BitConverter.ToSingle(bytes, 0);
    }

    /// <summary>
    /// Returns a double converted from 8 bytes in the array.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    public static double ToDouble(byte[] bytes)
    {
        // Goes through the integer path, so unlike ToSingle it leaves the caller's array
        // unchanged.
        return BitConverter.Int64BitsToDouble(ToInt64(bytes, 0));
    }

    /// <summary>
    /// Returns a string converted from bytes in the array.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    public static string ToStringValue(byte[] bytes)
    {
        if (bytes.Length == 0) return string.Empty;
        // Maps each byte to one character, so every byte value survives a round trip.
        return Encoding.GetEncoding("iso-8859-1").GetString(bytes);
    }

    /// <summary>
    /// Returns the first byte in the array.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    public static byte ToByte(byte[] bytes)
    {
        // Throws on an empty array.
        return bytes[0];
    }

    /// <summary>
    /// Returns the first byte in the array as a signed byte.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    public static sbyte ToSByte(byte[] bytes)
    {
        return (sbyte)bytes[0];
    }

    /// <summary>
    /// Contains bitwise operations on basic value types required for endian swapping.
    /// </summary>
    private static class Bytes
    {
        /// <summary>
        /// Swaps the specified 16 bit integer.
        /// </summary>
        /// <param name="value">The value to swap.</param>
        /// <returns>The byte swapped 16 bit integer.</returns>
        public static short Swap(short value)
        {
            // Example: 0x1234 becomes 0x3412; the mask keeps sign extension from the shift out of
            // the result.
            return (short)((value >> 8 & byte.MaxValue) | ((value & byte.MaxValue) << 8));
        }

        /// <summary>
        /// Swaps the specified 16 bit unsigned integer.
        /// </summary>
        /// <param name="value">The value to swap.</param>
        /// <returns>The byte swapped 16 bit unsigned integer.</returns>
        public static ushort Swap(ushort value)
        {
            return (ushort)((value >> 8 & byte.MaxValue) | ((value & byte.MaxValue) << 8));
        }

        /// <summary>
        /// Swaps the specified 32 bit integer.
        /// </summary>
        /// <param name="value">The value to swap.</param>
        /// <returns>The byte swapped 32 bit integer.</returns>
        public static int Swap(int value)
        {
            // The mask after each shift removes copied sign bits, so negative values swap
            // correctly.
            return ((value >> 24) & byte.MaxValue)
                    | (((value >> 16) & byte.MaxValue) << 8)
                    | (((value >> 8) & byte.MaxValue) << 16)
                    | ((value & byte.MaxValue) << 24);
        }

        /// <summary>
        /// Swaps the specified 32 bit unsigned integer.
        /// </summary>
        /// <param name="value">The value to swap.</param>
        /// <returns>The byte swapped 32 bit unsigned integer.</returns>
        public static uint Swap(uint value)
        {
            return (value >> 24 & byte.MaxValue)
                    | ((value >> 16 & byte.MaxValue) << 8)
                    | ((value >> 8 & byte.MaxValue) << 16)
                    | ((value & byte.MaxValue) << 24);
        }

        /// <summary>
        /// Swaps the specified 64 bit integer.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The byte swapped 64 bit integer.</returns>
        public static long Swap(long value)
        {
            // Example: 0x0102030405060708 becomes 0x0807060504030201.
            return (value >> 56 & byte.MaxValue)
                    | ((value >> 48 & byte.MaxValue) << 8)
                    | ((value >> 40 & byte.MaxValue) << 16)
                    | ((value >> 32 & byte.MaxValue) << 24)
                    | ((value >> 24 & byte.MaxValue) << 32)
                    | ((value >> 16 & byte.MaxValue) << 40)
                    | ((value >> 8 & byte.MaxValue) << 48)
                    | ((value & byte.MaxValue) << 56);
        }

        /// <summary>
        /// Swaps the specified 64 bit unsigned integer.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The byte swapped 64 bit unsigned integer.</returns>
        public static ulong Swap(ulong value)
        {
            return (value >> 56 & byte.MaxValue)
                    | ((value >> 48 & byte.MaxValue) << 8)
                    | ((value >> 40 & byte.MaxValue) << 16)
                    | ((value >> 32 & byte.MaxValue) << 24)
                    | ((value >> 24 & byte.MaxValue) << 32)
                    | ((value >> 16 & byte.MaxValue) << 40)
                    | ((value >> 8 & byte.MaxValue) << 48)
                    | ((value & byte.MaxValue) << 56);
        }

        /// <summary>
        /// Copies the 16 bit unsigned integer to the array.
        /// </summary>
        /// <param name="array">The array to copy to.</param>
        /// <param name="value">The value to copy.</param>
        /// <param name="offset">The offset of the array to start copying.</param>
        public static void CopyToArray(byte[] array, ushort value, int offset)
        {
            // Writes little-endian order, the lowest byte first; the array needs room for 2 bytes
            // from the offset.
            array[offset] = (byte)value;
            array[offset + 1] = (byte)(value >> 8);
        }

        /// <summary>
        /// Copies the 16 bit integer to the array.
        /// </summary>
        /// <param name="array">The array to copy to.</param>
        /// <param name="value">The value to copy.</param>
        /// <param name="offset">The offset of the array to start copying.</param>
        public static void CopyToArray(byte[] array, short value, int offset)
        {
            array[offset] = (byte)value;
            array[offset + 1] = (byte)(value >> 8);
        }

        /// <summary>
        /// Copies the 32 bit unsigned integer to the array.
        /// </summary>
        /// <param name="array">The array to copy to.</param>
        /// <param name="value">The value to copy.</param>
        /// <param name="offset">The offset of the array to start copying.</param>
        public static void CopyToArray(byte[] array, uint value, int offset)
        {
            // Lowest byte first; the array needs room for 4 bytes from the offset.
            array[offset] = (byte)value;
            array[offset + 1] = (byte)(value >> 8);
            array[offset + 2] = (byte)(value >> 16);
            array[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// Copies the 32 bit integer to the array.
        /// </summary>
        /// <param name="array">The array to copy to.</param>
        /// <param name="value">The value to copy.</param>
        /// <param name="offset">The offset of the array to start copying.</param>
        public static void CopyToArray(byte[] array, int value, int offset)
        {
            array[offset] = (byte)value;
            array[offset + 1] = (byte)(value >> 8);
            array[offset + 2] = (byte)(value >> 16);
            array[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// Copies the 64 bit unsigned integer to the array.
        /// </summary>
        /// <param name="array">The array to copy to.</param>
        /// <param name="value">The value to copy.</param>
        /// <param name="offset">The offset of the array to start copying.</param>
        public static void CopyToArray(byte[] array, ulong value, int offset)
        {
            // Lowest byte first; the array needs room for 8 bytes from the offset.
            array[offset] = (byte)value;
            array[offset + 1] = (byte)(value >> 8);
            array[offset + 2] = (byte)(value >> 16);
            array[offset + 3] = (byte)(value >> 24);
            array[offset + 4] = (byte)(value >> 32);
            array[offset + 5] = (byte)(value >> 40);
            array[offset + 6] = (byte)(value >> 48);
            array[offset + 7] = (byte)(value >> 56);
        }

        /// <summary>
        /// Copies the 64 bit integer to the array.
        /// </summary>
        /// <param name="array">The array to copy to.</param>
        /// <param name="value">The value to copy.</param>
        /// <param name="offset">The offset of the array to start copying.</param>
        public static void CopyToArray(byte[] array, long value, int offset)
        {
            array[offset] = (byte)value;
            array[offset + 1] = (byte)(value >> 8);
            array[offset + 2] = (byte)(value >> 16);
            array[offset + 3] = (byte)(value >> 24);
            array[offset + 4] = (byte)(value >> 32);
            array[offset + 5] = (byte)(value >> 40);
            array[offset + 6] = (byte)(value >> 48);
            array[offset + 7] = (byte)(value >> 56);
        }
    }
}
