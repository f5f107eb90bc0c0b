/*
 * Implements ILink over a System.IO.Ports.SerialPort that only OpenAsync creates and only Close
 * releases. OpenAsync refuses while a port is still open and disposes a closed leftover. It then
 * tries up to four times to open a new port with fixed settings, storing the port and an
 * address-named logger only on success. Reads and writes pass the current port to this link's own
 * SerialPortReader and SerialPortWriter. Call OpenAsync before reading or writing: the command and
 * response overloads check Connected first, while the raw byte overloads leave that check to the
 * reader and writer.
 */
using System.IO.Ports;
using Configurator.Shared.Functional;

namespace SerialPortWrapper
{
    internal sealed class SerialPortLink : ILink
    {
        /// <summary>
        /// One reader per link, so its internal buffer is reused for every response read on this
        /// link.
        /// </summary>
        private readonly SerialPortReader _reader = new SerialPortReader();
        private readonly SerialPortWriter _writer = new SerialPortWriter();
        private SerialPort _port;
        /// <summary>
        /// Generic logger until OpenAsync succeeds and swaps in one named after the opened port.
        /// </summary>
        private NLog.Logger _log = NLog.LogManager.GetLogger("Serial Link [-]");

        public string Address => _port?.PortName;

        public bool LinkCreated => _port != null;

        /// <summary>
        /// False before any open and after Close, because Close sets _port to null.
        /// </summary>
        public bool Connected => LinkCreated && _port.IsOpen;

        /// <summary>
        /// Requires a created port; with _port null this dereference throws.
        /// </summary>
        public Stream Stream => _port.BaseStream;

        public LinkType LinkType => LinkType.Serial;

        public async Task<Result> OpenAsync(string address, CancellationToken cancellationToken)
        {
            var log = NLog.LogManager.GetLogger($"Serial link [{address}]");
            
            // CompareExchange with null and null is an atomic read of _port and never changes the
            // field.
            var port = Interlocked.CompareExchange(ref _port, null, null);
            if (port != null)
            {
                // An open port means something is still connected, so the call fails instead of
                // replacing it.
                if (port.IsOpen)
                {
                    log.Error($"Link not closed. Port {address} rejected");
                    return Result.Fail($"Port {address} rejected connection. Something has already connected to {address}.");
                }
                try
                {
                    // A created but closed port is disposed before a new one is built; disposal
                    // errors are only logged.
                    port.Dispose();
                }
                catch (Exception e)
                {
                    log.Warn(e, "Error while disposing port.");
                }
            }

            try
            {
                // Each of up to 4 attempts waits 300 ms first, so four failed attempts spend at
                // least 1.2 s in delays alone.
                var delayInMilliseconds = 300;
                var attemptCounter = 4;
                for (var attempt = 1; attempt <= attemptCounter; attempt++)
                {
                    // A fresh SerialPort per attempt, because a port that failed to open is
                    // disposed at the end of its iteration. Settings: 115200 baud, no parity, one
                    // stop bit, DTR and RTS on, 500 ms read and write timeouts, and a 1 MB driver
                    // read buffer.
                    port = new SerialPort
                    {
                        PortName = address,
                        BaudRate = 115200,
                        Parity = Parity.None,
                        StopBits = StopBits.One,
                        DtrEnable = true,
                        RtsEnable = true,

                        ReadTimeout = 500,
                        WriteTimeout = 500,
                        ReceivedBytesThreshold = 1,
                        ReadBufferSize = Constants.ReadBufferSize
                    };
                    try
                    {
                        // Cancellation during this delay throws OperationCanceledException, which
                        // breaks the loop and goes straight to the failure result with no further
                        // attempt.
                        await Task.Delay(delayInMilliseconds, cancellationToken).ConfigureAwait(false);
                        
                        log.Debug($"[Attempt: {attempt} out of {attemptCounter}] Opening port");
                        port.Open();
                        log.Debug("Port opened");

                        // Only a port that actually opened is stored, and the logger switches to
                        // the address-named one at the same point.
                        Interlocked.Exchange(ref _port, port);
                        Interlocked.Exchange(ref _log, log);

                        return Result.Ok();
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (Exception e)
                    {
                        // Logged through _log, which is still the logger that was in place before
                        // this call.
                        _log.Warn(e, $"[Attempt: {attempt} out of {attemptCounter}] Unable to open port.");
                    }
                    try
                    {
                        // Reached only after a failure that was not a cancellation; the port is
                        // disposed before the next attempt builds a new one.
                        port.Dispose();
                    }
                    catch (Exception e)
                    {
                        _log.Warn(e, $"[Attempt: {attempt} out of {attemptCounter}] Error while disposing port.");
                    }
                }

                // Reached when all attempts failed or cancellation broke the loop.
                _log.Error($"Tried to connect {attemptCounter} times.");
                return Result.Fail($"Unable to open {address}.");
            }
            catch (Exception e)
            {
                // Catches errors outside the inner try, for example the PortName setter rejecting
                // a null or empty address.
                _log.Error(e, "Open");
                return Result.Fail($"Unable to open {address}.");
            }
        }

        public void Close()
        {
            // Atomically takes the port and leaves null behind, so a repeated or racing Close
            // finds null and returns.
            var port = Interlocked.Exchange(ref _port, null);
            if (port == null)
            {
                return;
            }

            // Close is tried only on an open port, dispose runs either way, and each failure is
            // logged without throwing.
            if (port.IsOpen)
            {
                try
                {
                    _log.Debug("Closing port");
                    port.Close();
                    _log.Debug("Port closed");
                }
                catch (Exception e)
                {
                    _log.Error(e, "Failed to close port.");
                }
            }

            try
            {
                _log.Debug("Disposing port");
                port.Dispose();
                _log.Debug("Port disposed");
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to dispose port.");
            }
        }

        public Task<int> ReadAsync(byte[] array, int offset, int count, CancellationToken cancellationToken)
        {
            // No Connected check here: the reader returns -1 for a null or closed port.
            return _reader.ReadAsync(_port, array, offset, count, cancellationToken);
        }

        public Task<Maybe<Response>> ReadAsync(CancellationToken cancellationToken, byte[] expectedEnd = null)
        {
            _log.Debug($"Reading. Cancelation requested: {cancellationToken.IsCancellationRequested}");
            
            // A closed or missing port returns the default Maybe at once, without calling the
            // reader.
            if (!Connected)
            {
                return Task.FromResult<Maybe<Response>>(default);
            }

            return _reader.ReadAsync(_port, cancellationToken, expectedEnd);
        }

        public Task<Maybe<Response>> ReadAsync(byte[] protocolId, byte[] commandId, CancellationToken cancellationToken)
        {
            _log.Debug($"Reading. Cancelation requested: {cancellationToken.IsCancellationRequested}");
            
            if (!Connected)
            {
                return Task.FromResult<Maybe<Response>>(default);
            }

            return _reader.ReadAsync(_port, protocolId, commandId, cancellationToken);
        }

        public Task<bool> WriteAsync(byte[] array, int offset, int count, CancellationToken cancellationToken)
        {
            _log.Debug($"Writing. Cancelation requested: {cancellationToken.IsCancellationRequested}");

            // No Connected check: the writer returns false for a null or closed port.
            return _writer.WriteAsync(_port, array, offset, count, cancellationToken);
        }

        public Task<Result> WriteAsync(ICommand command, CancellationToken cancellationToken)
        {
            _log.Debug($"Writing. Cancelation requested: {cancellationToken.IsCancellationRequested}");
            
            // Unlike the raw overload, this one reports a missing connection as a failed Result
            // with a message.
            if (!Connected)
            {
                return Task.FromResult(Result.Fail("Could not write to serial port - it is not connected"));
            }

            return _writer.WriteAsync(_port, command, cancellationToken);
        }
    }
}
