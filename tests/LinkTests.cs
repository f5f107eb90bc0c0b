/*
 * Tests the serial, Bluetooth, network and loopback links against real peers. Serial tests talk to
 * a pseudo-terminal on a fresh temporary path. Bluetooth tests reach either the DeviceStandIn
 * device or a bare TCP listener through BluetoothClient.EndpointVariable. xUnit builds a new
 * instance for each test, so each test gets its own link and peer, and Dispose closes the link
 * before the peer. The tests drive both sides: the peer's Input channel shows what the link wrote,
 * and peer writes split by delays check how reads join chunks, stop at terminators or frames, and
 * end on close or timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DeviceStandIn;
using InTheHand.Net.Sockets;
using SerialPortWrapper;
using static Tests.TestSupport;

namespace Tests;

public sealed class LinkTests : IDisposable
{
    /// <summary>
    /// Four-byte protocol id that starts every test frame; frame reads are given it to recognise a
    /// frame.
    /// </summary>
    private static readonly byte[] ProtocolId = { 0x4A, 0x41, 0x4C, 0x01 };
    private static readonly byte[] CommandId = { 0, 0, 0, 7 };

    /// <summary>
    /// Every instance gets a unique temporary path, so tests never share a pseudo-terminal.
    /// </summary>
    private readonly string _path = NewPortPath();
    private readonly PseudoTerminal _peer;
    private readonly ILink _link = Link.SerialPort();

    public LinkTests()
    {
        _peer = new PseudoTerminal(_path);
    }

    public void Dispose()
    {
        _link.Close();
        _peer.Dispose();
    }

    /// <summary>
    /// Frame layout: protocol id, CommandId, two zero bytes, the body length as two bytes, the
    /// body, then two trailing bytes. For example, Frame(ProtocolId, 1, 2, 3) gives 4+4+2+2+3+2 =
    /// 17 bytes with a length field of 3.
    /// </summary>
    private static byte[] Frame(byte[] protocolId, params byte[] body)
    {
        var header = protocolId.Concat(CommandId).Concat(new byte[] { 0, 0 }).Concat(EndianBitConverter.GetBytes((ushort)body.Length));
        return header.Concat(body).Concat(new byte[] { 0xAB, 0xCD }).ToArray();
    }

    [Fact]
    public async Task SerialLink_CommandReplyFrameAndClose()
    {
        Assert.True((await _link.OpenAsync(_path, Within(5))).IsSuccess);
        Assert.True(_link.Connected);

        Assert.True((await _link.WriteAsync(new TextCommand("PING\r\n"), Within(5))).IsSuccess);
        await ReceiveAsync(_peer.Input, "PING\r\n");
        await _peer.WriteAsync(Encoding.ASCII.GetBytes("PO"));
        // The read starts after only "PO" has arrived, so it must keep waiting across the 300 ms
        // gap until the "\r\n" terminator completes "PONG\r\n".
        var reply = _link.ReadAsync(Within(5), Encoding.ASCII.GetBytes("\r\n"));
        await Task.Delay(300);
        await _peer.WriteAsync(Encoding.ASCII.GetBytes("NG\r\n"));
        Assert.Equal("PONG\r\n", (await reply).Value.Text);

        // Reads that end when the line goes quiet: each exchange gets its own reply.
        foreach (var answer in new[] { "ONE\r\n", "TWO\r\n" })
        {
            Assert.True((await _link.WriteAsync(new TextCommand("NEXT\r\n"), Within(5))).IsSuccess);
            await ReceiveAsync(_peer.Input, "NEXT\r\n");
            await _peer.WriteAsync(Encoding.ASCII.GetBytes(answer));
            Assert.Equal(answer, (await _link.ReadAsync(Within(5))).Value.Text);
        }

        var frame = Frame(ProtocolId, 1, 2, 3);
        await _peer.WriteAsync(frame);
        // The frame read returns the whole frame, header and trailer included, not just the body.
        Assert.Equal(frame, (await _link.ReadAsync(ProtocolId, CommandId, Within(5))).Value.Binary);

        _link.Close();
        Assert.False(_link.Connected);
        // After Close, a reply read has no value and a byte read returns -1 rather than throwing.
        Assert.False((await _link.ReadAsync(Within(1))).HasValue);
        Assert.Equal(-1, await _link.ReadAsync(new byte[4], 0, 4, Within(1)));
    }

    [Fact]
    public async Task BluetoothLink_ReachesTheDeviceThroughTheStandIn()
    {
        using var device = new Device(new DeviceOptions());
        Environment.SetEnvironmentVariable(BluetoothClient.EndpointVariable, $"localhost:{device.StartBluetooth()}");
        var link = Link.BlueTooth();

        Assert.True((await link.OpenAsync("00:11:22:33:44:55", Within(5))).IsSuccess);
        // Waits that time out stop their readers, so the next reply is not taken from the caller.
        Assert.Null(await link.ReadUntilAsync((byte)'!', TimeSpan.FromMilliseconds(300), CancellationToken.None));
        Assert.False(await link.WaitForAsync(new[] { (byte)'!' }, TimeSpan.FromMilliseconds(300), CancellationToken.None));
        Assert.True((await link.WriteAsync(new TextCommand(".ver\r\n"), Within(5))).IsSuccess);
        Assert.Equal("VER:NORBETRA,1.2.3\r", (await link.ReadAsync(Within(5), new[] { (byte)'\r' })).Value.Text);

        // The test asserts that a raw write after Close still succeeds, leaves the link connected
        // and gets its reply.
        link.Close();
        Assert.True(await link.WriteAsync(Encoding.ASCII.GetBytes(".imei\r\n"), Within(5)));
        Assert.True(link.Connected);
        Assert.Equal("IMEI:356938035643809\r", (await link.ReadAsync(Within(5))).Value.Text);
        link.Close();
    }

    [Fact]
    public async Task LinkHelpers_FillReadUntilAndWaitFor()
    {
        await _link.OpenAsync(_path, Within(5));

        await _peer.WriteAsync(new byte[] { 1, 2, 3, 4, 5, 6 });
        var filled = new byte[6];
        // FillAsync succeeds only once all six bytes are in the buffer.
        Assert.True(await _link.FillAsync(filled, Within(5)));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, filled);

        await _peer.WriteAsync(Encoding.ASCII.GetBytes("line one;rest"));
        // The result holds "rest" too, so ReadUntilAsync returns what arrived up to and past the
        // delimiter, not a cut at ';'.
        Assert.Equal("line one;rest", Encoding.ASCII.GetString((await _link.ReadUntilAsync((byte)';', Within(5)))!));

        await _peer.WriteAsync(Encoding.ASCII.GetBytes("..READY.."));
        // The pattern sits inside other bytes; WaitForAsync only has to find it somewhere in the
        // stream.
        Assert.True(await _link.WaitForAsync(Encoding.ASCII.GetBytes("READY"), TimeSpan.FromSeconds(5), CancellationToken.None));

        Assert.True(await _link.WriteAsync(Encoding.ASCII.GetBytes("raw"), Within(5)));
        await ReceiveAsync(_peer.Input, "raw");
    }

    [Fact]
    public async Task StreamLinks_ConnectReadWriteDispose()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var network = new NetworkStreamLink(listener.LocalEndpoint);
        Assert.True(await network.ConnectAsync(Within(5)));
        using var server = await listener.AcceptTcpClientAsync();
        await server.GetStream().WriteAsync(new byte[] { 9, 8 });
        await Task.Delay(100);
        await server.GetStream().WriteAsync(new byte[] { 7 });
        var buffer = new byte[3];
        // The two writes arrive 100 ms apart, yet one call fills all three bytes. On success this
        // link's read returns 0, unlike the serial stream link below, which returns the byte
        // count.
        Assert.Equal(0, await network.ReadAsync(buffer, 0, 3, Within(5)));
        Assert.Equal(new byte[] { 9, 8, 7 }, buffer);
        Assert.True(await network.WriteAsync(new byte[] { 5 }, 0, 1, Within(5)));
        Assert.Equal(5, server.GetStream().ReadByte());
        server.Close();
        // Once the server has closed, a read must end without spinning: the whole process may use
        // under 500 ms of processor time during it. ContinueWith discards the outcome, so a throw
        // does not fail this check.
        Assert.True(await ProcessorTimeOf(() => network.ReadAsync(new byte[1], 0, 1, Within(1)).ContinueWith(_ => { })) < TimeSpan.FromMilliseconds(500));
        await network.DisposeAsync();
        Assert.Null(network.NetworkStream);
        listener.Stop();

        var written = new MemoryStream();
        // Reads come from LinkStreamWrite and writes go to LinkStreamRead, as the assertions below
        // show.
        var loopback = new Loopback { LinkStreamWrite = new MemoryStream(new byte[] { 1, 2, 3 }), LinkStreamRead = written };
        var looped = new byte[3];
        Assert.Equal(0, await loopback.ReadAsync(looped, 0, 3, Within(5)));
        Assert.Equal(new byte[] { 1, 2, 3 }, looped);
        Assert.True(await loopback.WriteAsync(new byte[] { 4 }, 0, 1, Within(5)));
        Assert.Equal(new byte[] { 4 }, written.ToArray());

        var port = new System.IO.Ports.SerialPort(_path, 115200);
        port.Open();
        await using var serial = new SerialPortStreamLink(port);
        Assert.True(await serial.ConnectAsync(Within(5)));
        Assert.True(await serial.WriteAsync(Encoding.ASCII.GetBytes("hi"), 0, 2, Within(5)));
        await ReceiveAsync(_peer.Input, "hi");
        await _peer.WriteAsync(new byte[] { 1, 2 });
        // The pause lets both bytes reach the port, so the read returns 2 into its four-byte
        // buffer.
        await Task.Delay(200);
        Assert.Equal(2, await serial.ReadAsync(new byte[4], 0, 4, Within(5)));
    }

    [Fact]
    public async Task ByteAndTimingUtilities()
    {
        var data = Encoding.ASCII.GetBytes("abcabd");
        // "abd" first occurs at index 3 of "abcabd"; the single byte 'd' is at 5.
        Assert.Equal(3, Helpers.IndexOf(data, Encoding.ASCII.GetBytes("abd")));
        Assert.Equal(-1, Helpers.IndexOf(data, Encoding.ASCII.GetBytes("abe")));
        Assert.Equal(5, Helpers.IndexOf(data, (byte)'d'));
        // Checks that the bytes from offset 2, "cab", match the sequence.
        Assert.True(Helpers.CompareSequence(data, Encoding.ASCII.GetBytes("cab"), 2));
        Assert.True(Helpers.Equals(data, 0, 2, data, 3, 2));
        // Compares "abc" with "abd" at length 3; the same call at length 2, "ab" against "ab", is
        // equal.
        Assert.False(Helpers.Equals(data, 0, 3, data, 3, 3));

        // Integers are written high byte first, and ToUInt16 reads back in that order.
        Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, EndianBitConverter.GetBytes(0x12345678));
        Assert.Equal(0x1234, EndianBitConverter.ToUInt16(new byte[] { 0x12, 0x34 }));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            ExecuteWithTimeoutAsync.ExecuteAsync(token => Task.Delay(5000, token), 100, CancellationToken.None));
        Assert.Equal(4, await ExecuteWithTimeoutAsync.ExecuteAsync(_ => Task.FromResult(4), 1000, CancellationToken.None));

        Assert.Equal("OK\r", new Response(new byte[] { 0x4F, 0x4B, 0x0D }).Text);
        Assert.Equal(new ResponseValue("key", 1), new ResponseValue("key", 1));
        Assert.NotEqual(new ResponseValue("key", 1), new ResponseValue("key", 2));
        Assert.True(Locks.Default.Acquire("COM1"));
        // A name of only spaces is refused.
        Assert.False(Locks.Default.Acquire("  "));
    }

    [Fact]
    public async Task Faults_OfTheLinks()
    {
        Assert.True((await _link.OpenAsync(_path, Within(5))).IsSuccess);
        // Opening an already open link fails but leaves it connected.
        Assert.True((await _link.OpenAsync(_path, Within(5))).IsFailure);
        Assert.True(_link.Connected);

        // The address has only five groups, so opening fails with this message.
        Assert.Equal("Invalid bluetooth address", (await Link.BlueTooth().OpenAsync("00:11:22:33:44", Within(5))).Error);

        await _peer.WriteAsync(Frame(new byte[] { 1, 1, 1, 1 }, 1));
        // A frame whose protocol id does not match yields no value.
        Assert.False((await _link.ReadAsync(ProtocolId, CommandId, Within(5))).HasValue);

        // "HELLO" arrives split over two writes 300 ms apart, so the wait must match across chunk
        // boundaries.
        var wait = _link.WaitForAsync(Encoding.ASCII.GetBytes("HELLO"), TimeSpan.FromSeconds(5), CancellationToken.None);
        await _peer.WriteAsync(Encoding.ASCII.GetBytes("xxHEL"));
        await Task.Delay(300);
        await _peer.WriteAsync(Encoding.ASCII.GetBytes("LOxx"));
        Assert.True(await wait);

        // A read still waiting when the link closes ends with no value.
        var pending = _link.ReadAsync(CancellationToken.None, Encoding.ASCII.GetBytes("\r\n"));
        await Task.Delay(300);
        _link.Close();
        // WaitAsync bounds the test in case the read never finishes.
        Assert.False((await pending.WaitAsync(TimeSpan.FromSeconds(5))).HasValue);
        await _link.OpenAsync(_path, Within(5));

        // Last: a timed-out ReadUntilAsync may leave one serial read pending.
        Assert.Null(await _link.ReadUntilAsync((byte)'!', TimeSpan.FromMilliseconds(300), CancellationToken.None));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var endpoint = listener.LocalEndpoint;
        listener.Stop();
        // The listener is stopped first, so nothing listens on the port and ConnectAsync returns
        // false.
        Assert.False(await new NetworkStreamLink(endpoint).ConnectAsync(Within(5)));

        // A Bluetooth peer that goes away mid-reply or mid-frame ends the read.
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable(BluetoothClient.EndpointVariable, $"localhost:{((IPEndPoint)listener.LocalEndpoint).Port}");
        var bluetooth = Link.BlueTooth();
        Assert.True((await bluetooth.OpenAsync("00:11:22:33:44:55", Within(5))).IsSuccess);
        using (var peer = await listener.AcceptTcpClientAsync())
        {
            await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes("abc"));
        }
        // The peer closes after "abc" with no terminator; the read still returns "abc". Task.Run
        // and WaitAsync bound a read that hangs.
        Assert.Equal("abc", (await Task.Run(() => bluetooth.ReadAsync(CancellationToken.None, Encoding.ASCII.GetBytes("\r\n"))).WaitAsync(TimeSpan.FromSeconds(5))).Value.Text);
        bluetooth.Close();
        Assert.True((await bluetooth.OpenAsync("00:11:22:33:44:55", Within(5))).IsSuccess);
        using (var peer = await listener.AcceptTcpClientAsync())
        {
            await peer.GetStream().WriteAsync(ProtocolId);
        }
        // Only the protocol id arrives before the peer closes, so the incomplete frame yields no
        // value.
        Assert.False((await Task.Run(() => bluetooth.ReadAsync(ProtocolId, CommandId, CancellationToken.None)).WaitAsync(TimeSpan.FromSeconds(5))).HasValue);
        bluetooth.Close();
        listener.Stop();
    }
}
