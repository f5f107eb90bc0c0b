// Starts the device stand-in (see Device.cs) from the command line until it is stopped:
//   DeviceStandIn serial PATH [options]     a pseudo-terminal linked at PATH
//   DeviceStandIn bluetooth PORT [options]  a loopback TCP port for the Bluetooth stand-in
// Options: --type NORBETRA|TM|TSM --imei N --version X.Y.Z --device-id N --spec-id N
//          --module-version X.Y.Z --image FILE (where the received image is kept)
using System.Runtime.InteropServices;
using DeviceStandIn;

if (args.Length < 2 || args.Length % 2 != 0 || (args[0] != "serial" && args[0] != "bluetooth"))
{
    Console.Error.WriteLine("usage: DeviceStandIn serial PATH|bluetooth PORT [--type T] [--imei N] [--version V] [--device-id N] [--spec-id N] [--module-version V] [--image FILE]");
    return 2;
}
var options = new DeviceOptions();
for (var i = 2; i < args.Length; i += 2)
{
    var value = args[i + 1];
    switch (args[i])
    {
        case "--type": options.Type = value; break;
        case "--imei": options.Imei = value; break;
        case "--version": options.Version = Version.Parse(value); break;
        case "--device-id": options.DeviceId = int.Parse(value); break;
        case "--spec-id": options.SpecId = int.Parse(value); break;
        case "--module-version": options.ModuleVersion = value; break;
        case "--image": options.ImagePath = value; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}
using var device = new Device(options);
if (args[0] == "serial")
{
    device.StartSerial(args[1]);
    Console.WriteLine($"{options.Type} device on serial port {args[1]}, image kept in {options.ImagePath}");
}
else
{
    var port = device.StartBluetooth(int.Parse(args[1]));
    Console.WriteLine($"{options.Type} device on Bluetooth port localhost:{port}, image kept in {options.ImagePath}");
}
// Runs until Ctrl+C or kill; leaving disposes the device, which removes the serial port's link.
using var stopped = new ManualResetEventSlim();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopped.Set(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); });
stopped.Wait();
return 0;
