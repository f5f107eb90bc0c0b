/*
 * Turns bytes from a SerialPort's BaseStream into Response objects in three ways. The open-ended
 * read collects data into one 1 MB buffer held by the reader. It stops once a 200 ms timer fires
 * with data already in hand and no terminator was given, or when the collected bytes end with the
 * expected terminator. The framed read takes a 12-byte header, checks its protocol and request
 * ids, then reads the declared body length plus a 2-byte checksum and joins header and body. Read
 * failures and cancellation come back as a null Response, or as -1 from the raw read.
 */
using System.IO.Ports;
using System.Linq;
using Configurator.Shared.Functional;
using NLog;

namespace SerialPortWrapper
{
    internal sealed class SerialPortReader
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by every call on this reader, and each call starts writing at offset 0, so
        /// results are copied out before returning.
        /// </summary>
        private readonly byte[] _readBuffer = new byte[Constants.ReadBufferSize];
        
        public async Task<Maybe<Response>> ReadAsync(SerialPort serialPort, CancellationToken cancellationToken, byte[] expectedEnd)
        {
            var offset = 0;
            var stream = serialPort.BaseStream;
            var port = serialPort.PortName;
            // Linked to the caller's token, so the pending read can be cancelled by itself when
            // the timer ends the loop while the caller's token stays untouched.
            using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Each pass issues one read into the free tail of the buffer and races it against a
            // fresh 200 ms timer; caller cancellation also completes that timer.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var waitTask = Task.Delay(200, cancellationToken);
                    var resultTask = stream.ReadAsync(_readBuffer, offset, _readBuffer.Length - offset, readCancellation.Token);
                    await Task.WhenAny(resultTask, waitTask).ConfigureAwait(false);

                    // The 200 ms timer only decides whether to stop; when it stops the loop the
                    // pending read is cancelled, so the next read on the port gets the next bytes.
                    // Otherwise the pending read is awaited below.
                    if (waitTask.IsCompleted)
                    {
                        // With a terminator the timer is ignored and the read is awaited; with no
                        // terminator but no data yet, the loop keeps waiting for the first bytes.
                        if (expectedEnd == null || expectedEnd.Length == 0)
                        {
                            Log.Debug($"End of data not expected. Reading completed. Got {offset} bytes.");
                            if (offset != 0)
                            {
                                readCancellation.Cancel();
                                break;
                            }
                        }
                    }

                    // Adds this read's byte count; the await can wait until data arrives or the
                    // linked token cancels the read.
                    offset += await resultTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is only logged here; the loop condition decides whether reading
                    // goes on.
                    Log.Error($"({port}) ReadAsync.OperationCanceledException");
                }
                catch (Exception e)
                {
                    Log.Error($"({port}) Error while reading: {e}");
                    return (Response)null;
                }

                // Only the tail of the collected data is compared: with expectedEnd CR LF and
                // offset 7, index is 5 and buffer bytes 5 and 6 are checked.
                if (expectedEnd is {Length: > 0} && offset >= expectedEnd.Length)
                {
                    var expectedEndFound = true;
                    var index = offset - expectedEnd.Length;
                    for (var i = 0; i < expectedEnd.Length; i++)
                    {
                        if (expectedEnd[i] != _readBuffer[index + i])
                        {
                            expectedEndFound = false;
                        }
                    }

                    if (expectedEndFound)
                    {
                        break;
                    }
                }
            }

            // Caller cancellation wins even when data was collected: the result is null, not
            // partial bytes.
            if (cancellationToken.IsCancellationRequested)
            {
                Log.Error($"({port}) Failed to read. Reason : Timeout");
                return (Response)null;
            }

            // Copies exactly offset bytes so the Response does not alias the shared buffer, which
            // the next call overwrites.
            var buf = new byte[offset];
            Buffer.BlockCopy(_readBuffer, 0, buf, 0, offset);
            Log.Debug($"Port {port} - received {offset} bytes");
            Log.Debug(System.Text.Encoding.ASCII.GetString(buf));
            return new Response(buf);
        }

        public async Task<Maybe<Response>> ReadAsync(SerialPort serialPort, byte[] protocolId, byte[] requestId, CancellationToken cancellationToken)
        {
            try
            {
                // Header layout as used below: bytes 0-3 protocol id, 4-7 request id, 10-11 body
                // length; bytes 8-9 are not inspected.
                var protocolHeader = new byte[12];
                // The returned count is ignored; a header cut short by cancellation is caught by
                // the cancellation check inside ValidateProtocolHeader.
                await ReadAdvancedAsync(serialPort.BaseStream, protocolHeader, 0, protocolHeader.Length, cancellationToken)
                    .ConfigureAwait(false);

                if (!ValidateProtocolHeader(serialPort, protocolId, requestId, cancellationToken, protocolHeader))
                {
                    Log.Error($"ReadAsync -> !ValidateProtocolHeader, IsCancellationRequested: {cancellationToken.IsCancellationRequested}");
                    return (Response)null;
                }
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Error("ReadAsync -> cancellationToken.IsCancellationRequested");
                    return (Response)null;
                }

                var numBytesBuffer = new byte[2];
                System.Buffer.BlockCopy(protocolHeader, 10, numBytesBuffer, 0, numBytesBuffer.Length);
                // The body holds the declared length plus 2 checksum bytes: a length of 5 reads 7
                // bytes, and the largest, 65535, reads 65,537.
                var numBytes = EndianBitConverter.ToUInt16(numBytesBuffer, 0);
                var body = new byte[numBytes + 2 /*checksum*/];

                await ReadAdvancedAsync(serialPort.BaseStream, body, 0, body.Length, cancellationToken)
                    .ConfigureAwait(false);

                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Error($"Failed to read from : {serialPort.PortName}. Reason : Timeout");
                    return (Response)null;
                }

                // The Response is header and body back to back: 12 + length + 2 bytes, so 19 for a
                // 5-byte payload.
                var reading = new byte[protocolHeader.Length + body.Length];
                System.Buffer.BlockCopy(protocolHeader, 0, reading, 0, protocolHeader.Length);
                System.Buffer.BlockCopy(body, 0, reading, protocolHeader.Length, body.Length);

                Log.Debug(BitConverter.ToString(reading));

                return new Response(reading);
            }
            catch (TimeoutException)
            {
                Log.Error($"Failed to read from : {serialPort.PortName}. Reason : Timeout");
            }
            catch (Exception e)
            {
                // A read cancelled mid-flight arrives as TaskCanceledException and is logged here;
                // every failure path ends in a null Response.
                Log.Error($"Failed to read from : {serialPort.PortName}. Reason : {e.Message}");
            }
            
            return (Response)null;
        }

        /// <summary>
        /// Returns -1 for a missing or closed port or a failed read, so callers can tell failure
        /// from a byte count.
        /// </summary>
        public async Task<int> ReadAsync(SerialPort port, byte[] array, int offset, int count, CancellationToken cancellationToken)
        {
            if (port == null || !port.IsOpen)
            {
                return -1;
            }

            try
            {
                return await port.BaseStream.ReadAsyncWithCancellation(array, offset, count, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to read from : {port.PortName}. Reason : {e}");
                return -1;
            }
        }

        /// <summary>
        /// Fills count bytes by repeated reads, each asking only for the remainder. It stops early
        /// only when cancellation is seen between reads; a read cancelled while pending throws
        /// instead of returning.
        /// </summary>
        private async Task<int> ReadAdvancedAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var length = 0;

            while (!cancellationToken.IsCancellationRequested && length < count)
            {
                var n = await stream
                    .ReadAsyncWithCancellation(buffer, offset + length, count - length, cancellationToken).ConfigureAwait(false);

                length += n;
            }

            return length;
        }

        /// <summary>
        /// Checks cancellation first, then the 4 protocol-id bytes, then the 4 request-id bytes.
        /// SequenceEqual also fails when a given id is not exactly 4 bytes long.
        /// </summary>
        private static bool ValidateProtocolHeader(SerialPort serialPort, byte[] protocolId, byte[] requestId, CancellationToken cancellationToken, byte[] protocolHeader)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                Log.Error($"Failed to read from : {serialPort.PortName}. Reason : Timeout");
                return false;
            }

            if (!protocolHeader[..4].SequenceEqual(protocolId))
            {
                Log.Error($"Invalid response from device. Protocol header contains invalid protocol Id. Protocol header: {BitConverter.ToString(protocolHeader)}, expected protocol Id: {BitConverter.ToString(protocolId)}, received protocol Id: {BitConverter.ToString(protocolHeader[..4])}");
                return false;
            }

            if (protocolHeader[4..8].SequenceEqual(requestId))
            {
                return true;
            }

            Log.Error($"Invalid response from device. Protocol header contains invalid protocol Id. Protocol header: {BitConverter.ToString(protocolHeader)}, expected protocol Id: {BitConverter.ToString(requestId)}, received protocol Id: {BitConverter.ToString(protocolHeader[4..8])}");
            return false;
        }
    }
}
