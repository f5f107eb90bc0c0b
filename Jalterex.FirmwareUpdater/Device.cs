namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// What a device told about itself. Empty stands for no device found.
    /// </summary>
    internal sealed class Device
    {
        public static readonly Device Empty = new Device(DeviceType.Unknown, string.Empty, string.Empty);

        private Device(DeviceType type, string imei, string version)
        {
            Type = type;
            Imei = imei;
            Version = version;
        }

        public DeviceType Type { get; }

        public string Imei { get; }

        public string Version { get; }

        public static Device Create(DeviceType type, string imei, string version) => new Device(type, imei, version);
    }
}
