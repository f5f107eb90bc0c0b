/*
 * Writes a command object or a raw byte range to a BluetoothClient's stream, logging the bytes
 * first as ASCII text and as hex. Before each write, any bytes already waiting on the stream are
 * read into a scratch buffer and thrown away, so any data read afterwards arrived after this
 * point. Errors become a failed Result or false instead of exceptions.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Configurator.Shared.Functional;

using InTheHand.Net.Sockets;
using NLog;

namespace SerialPortWrapper {
    internal sealed class BlueToothWriter {
        /// <summary>
        /// Scratch space for discarded input only; its contents are never used.
        /// </summary>
        private readonly byte[] _buffer = new byte[4096];
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public async Task<Result> WriteAsync(BluetoothClient client, ICommand command,
            CancellationToken cancellationToken) {
            try {
                var address = client.RemoteEndPoint.Address;
                var commandAsString = command.GetType().Name;
                var bytes = command.Bytes;

                Log.Debug($"({address}) Writing command {commandAsString} {System.Text.Encoding.ASCII.GetString(bytes)}");

                Log.Debug($"({address}) Writing command {commandAsString} {System.BitConverter.ToString(bytes)}");
                var ns = client.GetStream();

                // Drains in chunks of up to 4096 bytes until DataAvailable reports nothing left.
                // These reads are synchronous and ignore the token.
                if (ns.DataAvailable)
                    while (ns.DataAvailable) {
                        ns.Read(_buffer, 0, _buffer.Length);
                    }

                await ns.WriteAsync(bytes, 0, bytes.Length, cancellationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);

                return Result.Ok();
            }
            catch (Exception exception) {
                // Unlike the byte-range overload, this failure is not logged here.
                return Result.Fail(exception.Message);
            }
        }

        public async Task<bool> WriteAsync(BluetoothClient client, byte[] array, int offset, int count,
            CancellationToken cancellationToken) {
            try {
                var address = client.RemoteEndPoint.Address;
                Log.Debug($"({address}) Writing command {System.Text.Encoding.ASCII.GetString(array, offset, count)}");
                Log.Debug($"({address}) Writing command {System.BitConverter.ToString(array, offset, count)}");
                var ns = client.GetStream();

                if (ns.DataAvailable)
                    while (ns.DataAvailable) {
                        ns.Read(_buffer, 0, _buffer.Length);
                    }

                await ns.WriteAsync(array, offset, count, cancellationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);

                return true;
            }
            catch (Exception exception) {
                Log.Warn(exception, "Error while writing.");
                return false;
            }
        }
    }
}
