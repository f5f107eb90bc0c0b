/*
 * Reads from a BluetoothClient's stream in three ways. The first is a single raw read. The second
 * gathers bytes until a given terminator arrives or the line goes quiet. The third takes a 12-byte
 * header, checks its identifiers and then reads the body length the header announces. The
 * gathering and framed reads return a Response wrapped in Maybe, while the raw read returns a byte
 * count. Timeouts and errors end as an empty Maybe or -1, apart from the cancellation check that
 * opens the terminator read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Configurator.Shared.Functional;
using InTheHand.Net.Sockets;
using System.Net.Sockets;
using NLog;

namespace SerialPortWrapper {
    internal sealed class BlueToothReader {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The gathering buffer for the terminator read, reused on every call. Its bytes are copied
        /// out before returning, and because each read is capped at the free space, a reply holds
        /// at most Constants.ReadBufferSize bytes.
        /// </summary>
        private readonly byte[] _readBuffer = new byte[Constants.ReadBufferSize];

        /// <summary>
        /// Each pass appends to _readBuffer at offset. With a terminator, it stops once the last
        /// bytes received equal expectedEnd. Without one, it waits up to about a second for more
        /// data after each read and stops when none arrives. It returns the bytes gathered so far,
        /// or an empty result if the token was cancelled.
        /// </summary>
        public async Task<Maybe<Response>> ReadAsync(BluetoothClient client,
            CancellationToken cancellationToken, byte[] expectedEnd) {
            var offset = 0;
            var stream = client.GetStream();
            // Throws at once if the token is already cancelled, before anything is read.
            cancellationToken.ThrowIfCancellationRequested();
            while (!cancellationToken.IsCancellationRequested) {
                try {
                    var bytesRead = await stream.ReadAsync(_readBuffer, offset, _readBuffer.Length - offset,
                        cancellationToken);
                    // Zero bytes: the peer closed the connection or the buffer is full, so no more
                    // data can come.
                    if (bytesRead == 0)
                        break;
                    offset += bytesRead;
                }
                catch (OperationCanceledException ex) {
                    Log.Error(ex.Message);
                    break;
                }

                // Tail check example: with expectedEnd {0x0D, 0x0A} and offset 5, it compares
                // _readBuffer[3] and _readBuffer[4]. Having fewer bytes than the terminator, or a
                // mismatch, just reads again without waiting.
                if (offset != 0 && expectedEnd != null && expectedEnd.Length > 0) {
                    if (offset < expectedEnd.Length) {
                        continue;
                    }

                    var isEndFound = true;
                    for (var i = 0; i < expectedEnd.Length; i++) {
                        if (expectedEnd[i] != _readBuffer[offset - expectedEnd.Length + i]) {
                            isEndFound = false;
                        }
                    }

                    if (isEndFound)
                        break;
                }
                else {
                    // There is no terminator to look for, so about a second with no incoming data
                    // counts as the end of the message.
                    var waitResult = await WaitForData(stream);
                    if (waitResult.IsFailure) break;
                }
            }

            // Also reached after a cancelled read breaks the loop, so the partial data is dropped.
            if (cancellationToken.IsCancellationRequested) {
                Log.Error("Failed to read from Bluetooth connection. Reason : Timeout");
                return default(Response);
            }

            var tmpArray = new byte[offset];
            Buffer.BlockCopy(_readBuffer, 0, tmpArray, 0, offset);
            Log.Debug($"Received {offset} bytes");
            Log.Debug(Encoding.ASCII.GetString(tmpArray));
            return new Response(tmpArray);
        }

        /// <summary>
        /// The header is read as: bytes 0-3 protocol id, 4-7 request id, 10-11 body length; bytes
        /// 8-9 are not checked. The body is read as that length plus two bytes. For example, a
        /// length of 20 reads 22 body bytes and returns 34 bytes including the header. If either id
        /// differs, it returns empty without reading the body.
        /// </summary>
        public async Task<Maybe<Response>> ReadAsync(BluetoothClient client, byte[] protocolId, byte[] requestId,
            CancellationToken cancellationToken) {
            try {
                var protocolHeader = new byte[12];

                await ReadAdvancedAsync(client.GetStream(), protocolHeader, 0, protocolHeader.Length, cancellationToken);
                // ReadAdvancedAsync stops early on cancellation without throwing, so the token is
                // checked before the header is used.
                if (cancellationToken.IsCancellationRequested) {
                    return default(Response);
                }

                {
                    var receivedProtocolId = protocolHeader[..4];
                    // SequenceEqual also compares lengths, so protocolId must be exactly four
                    // bytes to match; the same holds for requestId.
                    if (!receivedProtocolId.SequenceEqual(protocolId)) {
                        return default(Response);
                    }
                }
                {
                    var receivedRequestId = protocolHeader[4..8];
                    if (!receivedRequestId.SequenceEqual(requestId)) {
                        return default(Response);
                    }
                }
                var messageLength = new byte[2];
                Buffer.BlockCopy(protocolHeader, 10, messageLength, 0, messageLength.Length);
                var bodySize = EndianBitConverter.ToUInt16(messageLength, 0);

                var body = new byte[bodySize + 2];
                await ReadAdvancedAsync(client.GetStream(), body, 0, body.Length, cancellationToken);
                if (cancellationToken.IsCancellationRequested) {
                    return default(Response);
                }

                var responseData = new byte[protocolHeader.Length + body.Length];
                Buffer.BlockCopy(protocolHeader, 0, responseData, 0, protocolHeader.Length);
                Buffer.BlockCopy(body, 0, responseData, 12, body.Length);

                Log.Debug(BitConverter.ToString(responseData));

                return new Response(responseData);
            }
            catch (TimeoutException) {
                Log.Error($"Failed to read from : {client.RemoteEndPoint.Address}. Reason : Timeout");
            }
            catch (Exception ex) {
                Log.Error($"Failed to read from : {client.RemoteEndPoint.Address}. Reason : {ex.Message}");
            }

            return default(Response);
        }

        /// <summary>
        /// A single read that may return fewer than count bytes; any exception becomes -1.
        /// </summary>
        public async Task<int> ReadAsync(BluetoothClient client, byte[] array, int offset, int count,
            CancellationToken cancellationToken) {
            try {
                return await client.GetStream().ReadAsync(array, offset, count, cancellationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception exception) {
                Log.Warn(exception, "Error while reading.");
                return -1;
            }
        }

        /// <summary>
        /// Keeps reading until count bytes have arrived or the token is cancelled. A closed
        /// connection or a read error is logged and thrown to the caller.
        /// </summary>
        private static async Task<int> ReadAdvancedAsync(Stream stream, byte[] buffer, int offset, int count,
            CancellationToken cancellationToken) {
            var read = 0;

            while (!cancellationToken.IsCancellationRequested) {
                try {
                    var bytesRead = await stream.ReadAsync(buffer, offset, count, cancellationToken);
                    // A zero-byte read means the stream has ended; throwing keeps the loop from
                    // spinning on it.
                    if (bytesRead == 0) throw new EndOfStreamException();
                    read += bytesRead;
                    offset += bytesRead;
                    count -= bytesRead;

                    if (count == 0) break;
                }
                catch (Exception exception) {
                    Log.Warn(exception, "Error while reading.");
                    throw;
                }
            }

            return read;
        }

        /// <summary>
        /// Polls DataAvailable every 100 ms and gives up once more than a second has passed, which
        /// is roughly ten checks.
        /// </summary>
        private static async Task<Result> WaitForData(NetworkStream stream) {
            if (stream == null) {
                Log.Error("No data available.");
                return Result.Fail("No data available.");
            }

            var stopwatch = Stopwatch.StartNew();
            do {
                await Task.Delay(100);
                if (stream.DataAvailable)
                    return Result.Ok();
            } while (stopwatch.ElapsedMilliseconds <= 1000);

            Log.Error("No data available.");
            return Result.Fail("No data available.");
        }
    }
}
