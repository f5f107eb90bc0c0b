// Part of the device stand-in (see Device.cs): what the stand-in device says about itself.
namespace DeviceStandIn;

public sealed class DeviceOptions
{
    /// <summary>TM, TSM or NORBETRA; TSM answers the "$SM..." command set, the others the "." one.</summary>
    public string Type { get; set; } = "NORBETRA";

    public string Imei { get; set; } = "356938035643809";

    public Version Version { get; set; } = new Version(1, 2, 3);

    public int DeviceId { get; set; } = 7;

    public int SpecId { get; set; } = 4;

    /// <summary>What the Bluetooth module answers to "asset info".</summary>
    public string ModuleVersion { get; set; } = "1.4.12";

    /// <summary>The word the module reports after an image transfer; empty sends no report.</summary>
    public string ModuleResult { get; set; } = "done";

    /// <summary>Where the last received image is kept.</summary>
    public string ImagePath { get; set; } = "received.bin";
}
