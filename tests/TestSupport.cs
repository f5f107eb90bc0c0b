using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using SerialPortWrapper;

namespace Tests;

/// <summary>
/// A text command as a caller of the links hands it in.
/// </summary>
internal sealed class TextCommand : ICommand
{
    public TextCommand(string text) => Bytes = Encoding.ASCII.GetBytes(text);

    public byte[] Bytes { get; }
}

internal static class TestSupport
{
    public static string NewPortPath() => Path.Combine(Path.GetTempPath(), $"tty-{Guid.NewGuid():N}");

    public static CancellationToken Within(int seconds) => new CancellationTokenSource(TimeSpan.FromSeconds(seconds)).Token;

    /// <summary>
    /// The processor time the whole process spends while the call runs; a loop that spins shows up here.
    /// </summary>
    public static async Task<TimeSpan> ProcessorTimeOf(Func<Task> call)
    {
        var before = Process.GetCurrentProcess().TotalProcessorTime;
        await call();
        return Process.GetCurrentProcess().TotalProcessorTime - before;
    }

    /// <summary>
    /// Reads what the other side wrote until the text has arrived.
    /// </summary>
    public static async Task<string> ReceiveAsync(ChannelReader<byte[]> input, string expected)
    {
        var text = new StringBuilder();
        while (!text.ToString().Contains(expected))
        {
            text.Append(Encoding.ASCII.GetString(await input.ReadAsync(Within(5))));
        }
        return text.ToString();
    }
}
