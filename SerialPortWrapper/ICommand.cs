/*
 * A command is only its raw bytes, which the writer sends as they are.
 */
namespace SerialPortWrapper
{
    public interface ICommand
    {
        byte[] Bytes { get; }
    }
}
