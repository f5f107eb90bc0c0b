// One short example of the four parts as a caller uses them:
//   Example                                              XML settings and a portation file
//   Example PORT FIRMWARE VERSION DEVICE_ID SPEC_ID      then asks the device behind PORT (a serial
//                                                        port, a device path or a Bluetooth address)
//                                                        whether FIRMWARE fits, and updates it
using Configuration.Generator.Shared.XmlModels;
using Jalterex.Firmware;
using Jalterex.FirmwareUpdater;
using Jalterex.FirmwareUpdater.Events;
using NORBETRA.Portation;
using SerialPortWrapper;

var folder = Directory.CreateTempSubdirectory("example").FullName;
var settingsFile = Path.Combine(folder, "delay.xml");
var delay = new DelayConfiguration { StartId = 100, Offset = 2, ParameterType = "uint16", Increment = 0.5, Min = 0, Max = 60, Default = "10", Units = "s" };
FileStore.Instance.XmlSerialize(delay, settingsFile);
var settings = FileStore.Instance.XmlDeserialize<DelayConfiguration>(settingsFile);
Console.WriteLine(settings.IsSuccess
    ? $"Delay configuration read back: StartId {settings.Value.StartId}, Default {settings.Value.Default} {settings.Value.Units}"
    : settings.Error);

var portation = new ConfigurationPortation { SpecId = 4 };
portation.ConfigurationPortationItems.Add(new ConfigurationPortationItem(100, "10"));
var portationFile = Path.Combine(folder, "settings.cfg");
FileStore.Instance.SemiColonSeparated(portation, portationFile, gzip: true);
var portationRead = FileStore.Instance.SemiColonSeparatedDeserialize(portationFile, gzip: true);
Console.WriteLine(portationRead.IsSuccess ? $"Portation file read back: {portationRead.Value}" : portationRead.Error);

// Without all five arguments the run ends here with exit code 0, after only the two file round
// trips.
if (args.Length < 5)
{
    return 0;
}
// A name starting with '/' is opened as a COM connection at that path; anything else is left to
// PortFactory to classify.
using var port = args[0].StartsWith('/')
    ? PortFactory.Default.Create(ConnectionType.Com, args[0])
    : PortFactory.Default.Create(args[0]);
// Bad version or number arguments make Parse throw here, ending the program before anything is
// sent to the device.
var container = new FrameContainer
{
    Image = File.ReadAllBytes(args[1]),
    Version = Version.Parse(args[2]),
    DeviceId = int.Parse(args[3]),
    SpecId = int.Parse(args[4])
};
var answer = await port.ExecuteAsync(new QueryUpdateOperation(container));
Console.WriteLine($"Update query: {answer}");
if (answer != QueryUpdateOperation.Result.Ok)
{
    return 1;
}

var events = new FlashOperationEvents();
events.Start += state => Console.WriteLine($"{state} ...");
events.Completed += state => Console.WriteLine($"{state} done");
events.Failed += state => Console.WriteLine($"{state} failed");
events.Error += (state, error) => Console.WriteLine($"{state} error: {error.Message}");
// index is zero-based, so the first of 40 packets prints "packet 1 of 40".
events.Progress += (state, index, count) => Console.WriteLine($"{state} packet {index + 1} of {count}");
try
{
    await port.FlashAsync(args[1], container, events, FlashType.Firmware);
    Console.WriteLine("Update finished.");
    return 0;
}
catch (FlashOperationFailedException error)
{
    Console.WriteLine(error.Message);
    return 1;
}
