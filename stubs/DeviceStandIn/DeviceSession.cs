// Part of the device stand-in (see Device.cs): one conversation with the updater over a byte stream:
// the device's text commands, and the YMODEM receiver of its bootloader and its Bluetooth module.
using System.Globalization;
using System.Text;
using System.Threading.Channels;

namespace DeviceStandIn;

internal sealed class DeviceSession
{
    private const byte Soh = 0x01;
    private const byte Stx = 0x02;
    private const byte Eot = 0x04;
    private const byte Ack = 0x06;
    private const byte Nak = 0x15;
    private const int TimedOut = -1;
    private const int Closed = -2;

    private readonly DeviceOptions _options;
    private readonly ChannelReader<byte[]> _input;
    private readonly Func<byte[], Task> _write;
    private byte[] _pending = Array.Empty<byte>();
    private int _pendingOffset;
    private bool _transparent;

    public DeviceSession(DeviceOptions options, ChannelReader<byte[]> input, Func<byte[], Task> write)
    {
        _options = options;
        _input = input;
        _write = write;
    }

    /// <summary>
    /// Answers commands, each ended by CR or LF, until the input ends.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var line = new StringBuilder();
        while (true)
        {
            var value = await ReadByteAsync(Timeout.Infinite, cancellationToken);
            if (value == Closed)
            {
                return;
            }
            if (value != '\r' && value != '\n')
            {
                line.Append((char)value);
                continue;
            }
            var command = line.ToString();
            line.Clear();
            if (command.Length > 0)
            {
                await HandleAsync(command, cancellationToken);
            }
        }
    }

    private async Task HandleAsync(string command, CancellationToken cancellationToken)
    {
        var tsm = _options.Type == "TSM";
        switch (command)
        {
            case ".ver" when !tsm:
                await SendAsync($"VER:{_options.Type},{_options.Version}\r");
                break;
            case "$SMVER,1" when tsm:
                await SendAsync($"$SMRSP,VER,1,{_options.Version}*");
                break;
            case ".imei" when !tsm:
                await SendAsync($"IMEI:{_options.Imei}\r");
                break;
            case "$SMSTA,1" when tsm:
                await SendAsync($"$SMRSP,STA,1,{_options.Imei}*");
                break;
            case ".run_uart_boot_mode" when !tsm:
            case "$SMRST,0,AAEE" when tsm:
                await ReceiveAsync(cancellationToken);
                break;
            case "@asset_transp":
                _transparent = true;
                await SendAsync("ASSET TRANSPARENT MODE\r");
                break;
            case "image ymodem" when _transparent:
                if (await ReceiveAsync(cancellationToken) && _options.ModuleResult.Length > 0)
                {
                    // The module writes the image before it reports.
                    await Task.Delay(500, cancellationToken);
                    await SendAsync($"@asset_img_ymodem:{_options.ModuleResult}\r");
                }
                break;
            case "asset info" when _transparent:
                await SendAsync($"Code Version:{_options.ModuleVersion}\r");
                break;
            default:
                if (command.StartsWith(":cfg_updquery:", StringComparison.Ordinal))
                {
                    await SendAsync($"<UPDQUERY>:{QueryUpdate(command[":cfg_updquery:".Length..].Split(','))}\r\n");
                }
                break;
        }
    }

    /// <summary>
    /// 0 when the image fits: -5 for another device id, -6 for a version not newer than the
    /// running one, -8 for another spec id.
    /// </summary>
    private int QueryUpdate(string[] query)
    {
        if (int.Parse(query[0], CultureInfo.InvariantCulture) != _options.DeviceId)
        {
            return -5;
        }
        if (Version.Parse(query[1]) <= _options.Version)
        {
            return -6;
        }
        if (query.Length > 2 && int.Parse(query[2], CultureInfo.InvariantCulture) != _options.SpecId)
        {
            return -8;
        }
        return 0;
    }

    /// <summary>
    /// YMODEM receiver: "CCCC", then 'C' every second until the first block. Each block is checked
    /// (number and CRC) and answered with ACK, or NAK when bad; the header with ACK 'C', EOT with
    /// ACK 'C'. After the closing block the image, cut to the header's length, is kept.
    /// </summary>
    private async Task<bool> ReceiveAsync(CancellationToken cancellationToken)
    {
        await SendAsync("CCCC");
        var image = new MemoryStream();
        var length = 0;
        var expected = 0;
        var headerDone = false;
        var endOfTransmission = false;
        while (true)
        {
            var start = await ReadByteAsync(1000, cancellationToken);
            if (start == Closed)
            {
                return false;
            }
            if (start == TimedOut)
            {
                if (!headerDone)
                {
                    await SendAsync("C");
                }
                continue;
            }
            if (start == Eot && headerDone)
            {
                endOfTransmission = true;
                expected = 0;
                await _write(new[] { Ack, (byte)'C' });
                continue;
            }
            if (start != Soh && start != Stx)
            {
                continue;
            }
            var block = new byte[(start == Soh ? 128 : 1024) + 4];
            var data = new ArraySegment<byte>(block, 2, block.Length - 4);
            if (!await ReadBlockAsync(block, cancellationToken) || block[0] != (byte)expected
                || block[1] != (byte)~expected || Crc(data) != (block[^2] << 8 | block[^1]))
            {
                await _write(new[] { Nak });
                continue;
            }
            if (endOfTransmission)
            {
                await _write(new[] { Ack });
                File.WriteAllBytes(_options.ImagePath, image.ToArray()[..length]);
                return true;
            }
            if (!headerDone)
            {
                var info = Encoding.ASCII.GetString(data).Split('\0');
                length = int.Parse(info[1], CultureInfo.InvariantCulture);
                headerDone = true;
                await _write(new[] { Ack, (byte)'C' });
            }
            else
            {
                image.Write(data);
                await _write(new[] { Ack });
            }
            expected = (expected + 1) % 256;
        }
    }

    private async Task<bool> ReadBlockAsync(byte[] block, CancellationToken cancellationToken)
    {
        for (var i = 0; i < block.Length; i++)
        {
            var value = await ReadByteAsync(5000, cancellationToken);
            if (value < 0)
            {
                return false;
            }
            block[i] = (byte)value;
        }
        return true;
    }

    /// <summary>
    /// CRC-16 with polynomial 0x1021 and start value 0, as YMODEM checks its blocks.
    /// </summary>
    private static int Crc(ArraySegment<byte> data)
    {
        ushort crc = 0;
        foreach (var value in data)
        {
            for (var bit = 7; bit >= 0; bit--)
            {
                var carry = ((crc >> 15) ^ (value >> bit)) & 1;
                crc = (ushort)((crc << 1) ^ (carry * 0x1021));
            }
        }
        return crc;
    }

    private Task SendAsync(string text) => _write(Encoding.ASCII.GetBytes(text));

    /// <summary>
    /// The next input byte, TimedOut when none comes within timeout ms, or Closed.
    /// </summary>
    private async Task<int> ReadByteAsync(int timeout, CancellationToken cancellationToken)
    {
        while (_pendingOffset >= _pending.Length)
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);
            try
            {
                if (!await _input.WaitToReadAsync(timeoutSource.Token))
                {
                    return Closed;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return TimedOut;
            }
            if (_input.TryRead(out var chunk))
            {
                _pending = chunk;
                _pendingOffset = 0;
            }
        }
        return _pending[_pendingOffset++];
    }
}
