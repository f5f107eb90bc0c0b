/*
 * Shared CR and LF line terminators, plus the 1,048,576-byte size used for serial read buffers.
 */
namespace SerialPortWrapper;

public static class Constants
{
    public const string Cr = "\r";
    public const string Lf = "\n";
    public const string CrLf = "\r\n";
    public const int ReadBufferSize = 1024 * 1024;
}
