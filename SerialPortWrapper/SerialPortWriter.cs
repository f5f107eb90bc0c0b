/*
 * Writes to a SerialPort's BaseStream in two ways. A command write empties both driver buffers,
 * flushes, writes the command bytes and flushes again, turning any exception into a failed Result.
 * A raw range write goes through the cancellable Begin/End wrapper and reports success as a bool.
 */
using System.IO.Ports;
using Configurator.Shared.Functional;
using NLog;

namespace SerialPortWrapper
{
    internal sealed class SerialPortWriter
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public async Task<Result> WriteAsync(SerialPort port, ICommand command, CancellationToken cancellationToken)
        {
            // The port must be non-null, since this line reads PortName before the try. Text is
            // logged only when every byte is 0-127; otherwise an empty string appears beside the
            // hex dump.
            Log.Debug($"({port.PortName}) Writing command {command.GetType().Name} {(command.Bytes.Any(static x => x > 127) ? string.Empty : System.Text.Encoding.ASCII.GetString(command.Bytes))} ({BitConverter.ToString(command.Bytes)})");
            
            try
            {
                // Discarding the input buffer drops bytes already received, so a following read
                // sees only data that arrives after this write.
                port.DiscardOutBuffer();
                port.DiscardInBuffer();
                var buffer = command.Bytes;
                var stream = port.BaseStream;

                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                await stream.WriteAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                return Result.Ok();
            }
            catch (Exception e)
            {
                return Result.Fail(e.Message);
            }
        }

        public async Task<bool> WriteAsync(SerialPort port, byte[] array, int offset, int count, CancellationToken cancellationToken)
        {
            // A null or closed port gives false without touching the stream, and any exception
            // below, cancellation included, also becomes false.
            if (port == null || !port.IsOpen)
            {
                return false;
            }
            try
            {
                await port.BaseStream.WriteAsyncWithCancellation(array, offset, count, cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
