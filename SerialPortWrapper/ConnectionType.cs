/*
 * Lists two connection kinds, Com and BlueTooth, as plain named values.
 */
namespace SerialPortWrapper
{
    public enum ConnectionType
    {
        Com,
        BlueTooth
    }
}
