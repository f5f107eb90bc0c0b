using System;

namespace Jalterex.Firmware
{
    /// <summary>
    /// A firmware image with the version, device id and spec id it is meant for. The caller fills it.
    /// </summary>
    public sealed class FrameContainer
    {
        public byte[] Image { get; set; }

        public Version Version { get; set; }

        public int? DeviceId { get; set; }

        public int? SpecId { get; set; }
    }
}
