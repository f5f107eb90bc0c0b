namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// Whether an update is for the device itself or for its Bluetooth module.
    /// </summary>
    public enum FlashType
    {
        Firmware,
        BlueNrgFirmware
    }
}
