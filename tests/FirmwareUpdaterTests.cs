using System.Text;
using System.Text.RegularExpressions;
using DeviceStandIn;
using InTheHand.Net.Sockets;
using Jalterex.Firmware;
using Jalterex.FirmwareUpdater;
using Jalterex.FirmwareUpdater.Events;
using SerialPortWrapper;
using static Tests.TestSupport;

namespace Tests;

public sealed class FirmwareUpdaterTests : IDisposable
{
    private const string BluetoothAddress = "001122334455";

    /// <summary>
    /// Each test gets its own serial link path and image file, and the device writes what it
    /// receives into _image.
    /// </summary>
    private readonly string _path = NewPortPath();
    private readonly string _image = Path.GetTempFileName();
    private readonly List<IDisposable> _disposables = new();

    public void Dispose()
    {
        _disposables.ForEach(d => d.Dispose());
        File.Delete(_image);
    }

    private DeviceOptions Options(string type = "NORBETRA") => new DeviceOptions { Type = type, ImagePath = _image };

    private IPort SerialDevice(DeviceOptions options)
    {
        var device = new Device(options);
        _disposables.Add(device);
        device.StartSerial(_path);
        return Track(PortFactory.Default.Create(ConnectionType.Com, _path));
    }

    private IPort BluetoothDevice(DeviceOptions options)
    {
        var device = new Device(options);
        _disposables.Add(device);
        // StartBluetooth returns the loopback port the device listens on. BluetoothClient.Connect
        // reads this process-wide variable, which is why the tests must not run side by side.
        Environment.SetEnvironmentVariable(BluetoothClient.EndpointVariable, $"localhost:{device.StartBluetooth()}");
        return Track(PortFactory.Default.Create(BluetoothAddress, DeviceType.NORBETRA));
    }

    private IPort Track(IPort port)
    {
        _disposables.Add(port);
        return port;
    }

    private static FrameContainer Container(byte[] image, string version = "1.3.0") =>
        new FrameContainer { Image = image, Version = Version.Parse(version), DeviceId = 7, SpecId = 4 };

    /// <summary>
    /// The pattern repeats only every 256 bytes, so misplaced or dropped bytes show up in
    /// comparisons; for example, index 37 gives 259, truncated to 3.
    /// </summary>
    private static byte[] Image(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>
    /// Each event becomes one log line, so a test can compare the whole sequence at once. Error's
    /// detail is dropped, and Progress's zero-based index is shown one-based.
    /// </summary>
    private static (FlashOperationEvents, List<string>) RecordedEvents()
    {
        var events = new FlashOperationEvents();
        var log = new List<string>();
        events.Started += () => log.Add("Started");
        events.Start += state => log.Add($"Start {state}");
        events.Completed += state => log.Add($"Completed {state}");
        events.Failed += state => log.Add($"Failed {state}");
        events.Error += (state, error) => log.Add($"Error {state}");
        events.Progress += (state, index, count) => log.Add($"Progress {index + 1}/{count}");
        events.Finished += () => log.Add("Finished");
        return (events, log);
    }

    [Fact]
    public async Task Ports_ReadWriteAndExecuteOnBothKinds()
    {
        // A port name alone gives a serial port.
        Assert.Equal(ConnectionType.Com, Track(PortFactory.Default.Create("COM3")).Type);
        foreach (var port in new[] { SerialDevice(Options()), BluetoothDevice(Options()) })
        {
            Assert.True(await port.OpenAsync(5000));
            Assert.True(await port.WriteStringAsync(".ver\r\n", 5000));
            Assert.Equal("VER:NORBETRA,1.2.3", (await port.ReadRegexAsync(new Regex("VER:[^\r]*"), 5000)).Value);

            // ExecuteAsync writes the command and waits for the pattern, with group 1 capturing
            // the 15 digits.
            var imei = await port.ExecuteAsync(".imei\r\n", new Regex(@"IMEI:(\d{15})\r"), Within(5));
            Assert.Equal("356938035643809", imei.Groups[1].Value);

            Assert.True(await port.WriteAsync(Encoding.ASCII.GetBytes(".ver\r\n"), 5000));
            // The pause gives the reply time to arrive before ReadStringAsync reads.
            await Task.Delay(300);
            Assert.StartsWith("VER:", await port.ReadStringAsync(5000));
            Assert.True(await port.CloseAsync(5000));
        }
    }

    [Fact]
    public async Task Port_WaitsForArrivalAndRemovalOfItsDevice()
    {
        var port = Track(PortFactory.Default.Create(ConnectionType.Com, _path));
        // This wait starts before any device exists, and after half a second it must still be
        // pending.
        var arrival = port.WaitForArrivalAsync(10000);
        await Task.Delay(500);
        Assert.False(arrival.IsCompleted);

        var device = new Device(Options());
        device.StartSerial(_path);
        Assert.True(await arrival);

        var removal = port.WaitForRemovalAsync(10000);
        // Disposing the device removes the link, which ends the removal wait; a fresh arrival wait
        // then times out after 500 ms.
        device.Dispose();
        Assert.True(await removal);
        Assert.False(await port.WaitForArrivalAsync(500));
    }

    [Fact]
    public async Task QueryUpdate_OkAndRefusal()
    {
        var port = SerialDevice(Options());

        Assert.Equal(QueryUpdateOperation.Result.Ok, await port.ExecuteAsync(new QueryUpdateOperation(Container(Image(10)))));
        Assert.Equal(QueryUpdateOperation.Result.WrongVersion, await port.ExecuteAsync(new QueryUpdateOperation(Container(Image(10), "1.2.3"))));
    }

    [Fact]
    public async Task Flash_UpdatesANorbetraDeviceOverSerial()
    {
        var port = SerialDevice(Options());
        var image = Image(2500);
        var (events, log) = RecordedEvents();

        await port.FlashAsync("/some/folder/firmware.bin", Container(image), events, FlashType.Firmware, Within(60));

        Assert.Equal(image, File.ReadAllBytes(_image));
        // Every FlashOperationState appears once, in enum order, as a Start and Completed pair.
        // Only Transmit reports progress: three steps for 2500 bytes, the same count as 1024-byte
        // data blocks would give.
        var expected = new List<string> { "Started" };
        foreach (var state in Enum.GetValues<FlashOperationState>())
        {
            expected.Add($"Start {state}");
            if (state == FlashOperationState.Transmit)
            {
                expected.AddRange(new[] { "Progress 1/3", "Progress 2/3", "Progress 3/3" });
            }
            expected.Add($"Completed {state}");
        }
        expected.Add("Finished");
        Assert.Equal(expected, log);
    }

    [Fact]
    public async Task Flash_UpdatesTheBluetoothModule()
    {
        var port = BluetoothDevice(Options());
        var image = Image(1500);
        var (events, log) = RecordedEvents();

        await port.FlashAsync("module.img", Container(image, "1.4.12"), events, FlashType.BlueNrgFirmware, Within(60));

        Assert.Equal(image, File.ReadAllBytes(_image));
        // A module update ends with the WaitForRestart step, and the fault test at the end makes
        // this step fail.
        Assert.Contains("Completed WaitForRestart", log);
        Assert.DoesNotContain(log, entry => entry.StartsWith("Failed") || entry.StartsWith("Error"));
    }

    [Fact]
    public async Task Flash_TsmDeviceTakesItsOwnCommands()
    {
        var port = SerialDevice(Options("TSM"));
        port.SetDeviceType(DeviceType.TSM);
        var image = Image(100);

        await port.FlashAsync("tsm.bin", Container(image), new FlashOperationEvents(), FlashType.Firmware, Within(90));

        Assert.Equal(image, File.ReadAllBytes(_image));
    }

    [Fact]
    public void Packets_AreYmodemBlocks()
    {
        // An unknown device type or an empty image gives no packets.
        Assert.Null(PacketBuffer.FromFile(DeviceType.Unknown, "a.bin", Image(10)));
        Assert.Null(PacketBuffer.FromFile(DeviceType.TM, "a.bin", Array.Empty<byte>()));

        // 9 + 262144 = 262153 bytes give one header block, 257 data blocks (256 full ones and a
        // last one holding 9 bytes) and a closing block.
        var packets = PacketBuffer.FromFile(DeviceType.TM, "/x/a.bin", Encoding.ASCII.GetBytes("123456789").Concat(new byte[256 * 1024]).ToArray());
        Assert.Equal(1 + 257 + 1, packets.Count);
        var header = packets[0].Buffer;
        // The header starts with 0x01, block number 0 and its complement. Its 128 data bytes hold
        // the name without its folder and the decimal size, each ending in NUL, followed by two
        // CRC bytes: 3 + 128 + 2 = 133.
        Assert.Equal(new byte[] { 0x01, 0x00, 0xFF }, header[..3]);
        Assert.Equal("a.bin\0" + "262153\0", Encoding.ASCII.GetString(header, 3, 13));
        Assert.Equal(133, header.Length);
        var first = packets[1].Buffer;
        // Data blocks start with 0x02, count from 1 and carry 1024 bytes: 3 + 1024 + 2 = 1029.
        Assert.Equal(new byte[] { 0x02, 0x01, 0xFE }, first[..3]);
        Assert.Equal(1029, first.Length);
        // Block 256's number wraps to 0x00, with complement 0xFF.
        Assert.Equal(new byte[] { 0x00, 0xFF }, packets[256].Buffer[1..3]);
        // The last data block holds the final 9 zero bytes and is padded with 0x1A from there.
        Assert.Equal(new byte[] { 0, 0, 0, 0x1A }, packets[257].Buffer[(3 + 6)..(3 + 10)]);
        // The closing block is a 128-byte block whose data is all zero.
        Assert.Equal(new byte[133 - 5], packets[^1].Buffer[3..^2]);

        // CRC-16/XMODEM of each block's data, high byte first.
        var crcCheck = PacketBuffer.FromFile(DeviceType.TM, "c", Encoding.ASCII.GetBytes("123456789"));
        Assert.Equal(new byte[] { 0xAC, 0x8B }, crcCheck[0].Buffer[^2..]);
        Assert.Equal(new byte[] { 0xD0, 0x8F }, crcCheck[1].Buffer[^2..]);
    }

    [Fact]
    public async Task Faults_BusyPortSilentPeerAndMissingDevice()
    {
        var port = SerialDevice(Options());
        // While the test holds the port open with a read pending, a write and a second open are
        // both refused. The read then ends with -1 after its 2000 ms, and an already-cancelled
        // token makes open fail.
        Assert.True(await port.OpenAsync(5000));
        var read = port.ReadAsync(new byte[16], 0, 16, 2000);
        Assert.False(await port.WriteStringAsync(".ver\r\n", 1000));
        Assert.False(await port.OpenAsync(1000));
        Assert.Equal(-1, await read);
        Assert.False(await port.OpenAsync(1000, new CancellationToken(true)));

        var silentPath = NewPortPath();
        // A pseudo-terminal with nothing behind it lets the port open, but no reply ever comes.
        using var silent = new PseudoTerminal(silentPath);
        var silentPort = Track(PortFactory.Default.Create(ConnectionType.Com, silentPath));
        // No link exists at this fresh path, so the query ends with Error rather than Timeout.
        var missing = Track(PortFactory.Default.Create(ConnectionType.Com, NewPortPath()));
        Assert.Equal(QueryUpdateOperation.Result.Timeout, await silentPort.ExecuteAsync(new QueryUpdateOperation(Container(Image(10)))));
        Assert.Equal(QueryUpdateOperation.Result.Error, await missing.ExecuteAsync(new QueryUpdateOperation(Container(Image(10)))));
        // The one-second attempt against the missing device must stay under 500 ms as measured by
        // ProcessorTimeOf.
        Assert.True(await ProcessorTimeOf(() => missing.ExecuteAsync(".ver\r\n", new Regex("VER"), Within(1))) < TimeSpan.FromMilliseconds(500));

        var (events, log) = RecordedEvents();
        await Assert.ThrowsAsync<FlashOperationFailedException>(() =>
            silentPort.FlashAsync("a.bin", Container(Image(10)), events, FlashType.Firmware, Within(3)));
        // Opening the port completes, and then the flash throws; the log has no Failed or Error
        // entry before Finished.
        Assert.Equal(new[] { "Started", "Start OpenPort", "Completed OpenPort", "Finished" }, log);
    }

    [Theory]
    [InlineData("", "1.4.12")]
    [InlineData("done", "1.4.13")]
    public async Task Faults_ModuleWithoutDoneOrAnotherVersion(string moduleResult, string containerVersion)
    {
        // Each row changes one thing from Flash_UpdatesTheBluetoothModule: either an empty
        // ModuleResult, or a container version of 1.4.13 instead of 1.4.12.
        var options = Options();
        options.ModuleResult = moduleResult;
        var port = BluetoothDevice(options);
        var (events, log) = RecordedEvents();

        await Assert.ThrowsAsync<FlashOperationFailedException>(() =>
            port.FlashAsync("module.img", Container(Image(100), containerVersion), events, FlashType.BlueNrgFirmware, Within(60)));

        // In both cases the failure shows up as WaitForRestart failing, never as an Error event.
        Assert.Contains("Failed WaitForRestart", log);
        Assert.DoesNotContain(log, entry => entry.StartsWith("Error"));
    }
}
