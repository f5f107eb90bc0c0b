/*
 * Names which transport a link uses; SerialPortLink always reports Serial.
 */
namespace SerialPortWrapper
{
    public enum LinkType
    {
        Serial,
        BlueTooth
    }
}
