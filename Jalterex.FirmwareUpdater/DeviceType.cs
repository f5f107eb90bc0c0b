namespace Jalterex.FirmwareUpdater
{
    public enum DeviceType
    {
        /// <summary>
        /// The first member, so default(DeviceType) is Unknown, the type of Device.Empty.
        /// </summary>
        Unknown,
        TM,
        TSM,
        NORBETRA
    }
}
