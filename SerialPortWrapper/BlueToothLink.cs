/*
 * Provides an ILink over a Bluetooth serial-port-profile connection. It holds one BluetoothClient
 * and passes it to a BlueToothReader and a BlueToothWriter, which do the stream I/O. OpenAsync
 * parses the address and then connects with retries, and Close detaches and disposes the client so
 * the link can be opened again. Each read and write first checks Connected; if the connection has
 * dropped, it reopens on the last address given to OpenAsync. If the reopen fails, the method
 * returns its failure value instead of throwing: -1, an empty Maybe, false or a failed Result. A
 * second OpenAsync needs a Close in between.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Configurator.Shared.Functional;

using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.IO;
using System.Net.Sockets;
using NLog;

namespace SerialPortWrapper {
    internal sealed class BlueToothLink : ILink {
        /// <summary>
        /// The reader and writer are created once per link and reused for every connection it
        /// opens; the current client is handed to them on each call.
        /// </summary>
        private readonly BlueToothReader _reader = new BlueToothReader();
        private readonly BlueToothWriter _writer = new BlueToothWriter();
        /// <summary>
        /// Null while no link exists. Close swaps it to null, and ConnectInternal assigns a fresh
        /// client on each connect attempt.
        /// </summary>
        private BluetoothClient _blueToothClient;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null when no client exists.
        /// </summary>
        public string Address => _blueToothClient?.RemoteEndPoint.Address.ToString();

        /// <summary>
        /// True while a client object is held, whether or not it is connected; OpenAsync refuses to
        /// open while this is true.
        /// </summary>
        public bool LinkCreated => _blueToothClient != null;
        public bool Connected => _blueToothClient?.Connected ?? false;
        /// <summary>
        /// Requires a client: with none, the member access on the null field throws.
        /// </summary>
        public Stream Stream => _blueToothClient.GetStream();
        public LinkType LinkType => LinkType.BlueTooth;

        /// <summary>
        /// The last address passed to OpenAsync, reused by TryToReopenAsync. It is stored before
        /// the already-open check, so even a rejected address becomes the reopen target.
        /// </summary>
        private string _currentConnectedAddress;

        /// <summary>
        /// Close must come first because it clears the client; otherwise OpenAsync would reject the
        /// call while LinkCreated is still true. The reconnect runs without a cancellation token.
        /// </summary>
        public async Task<Result> TryToReopenAsync() {
            Log.Info($"Trying to reopen BlueTooth link on {_currentConnectedAddress}");
            Close();
            return await OpenAsync(_currentConnectedAddress, CancellationToken.None);
        }

        public async Task<Result> OpenAsync(string address, CancellationToken cancellationToken) {
            Log.Debug($"Opening BlueTooth with adress {address}");
            _currentConnectedAddress = address;

            if (Connected || LinkCreated) {
                Log.Error($"Link not closed. Address {address} rejected");
                return Result.Fail($"Link not closed. Address {address} rejected");
            }

            // The parsed endpoint is chained into ConnectInternal through OnSuccess; an unparsable
            // address yields the failed Result from CreateEndPoint.
            return await CreateEndPoint(address)
                .OnSuccess(ConnectInternal);
        }

        public void Close() {
            // Atomically takes the client and clears the field, so concurrent Close calls dispose
            // it only once and LinkCreated turns false at once.
            var btClient = Interlocked.Exchange(ref _blueToothClient, null);
            if (btClient == null) return;

            try {
                if (btClient.Connected)
                    btClient.Close();
                btClient.Dispose();
            }
            catch (Exception ex) {
                Log.Error(ex, "Error when closing connection");
            }
        }

        public async Task<int> ReadAsync(byte[] array, int offset, int count, CancellationToken cancellationToken) {
            Log.Debug($"Reading via BlueTooth. Cancellation requested: {cancellationToken.IsCancellationRequested}");

            // Each read and write below follows the same pattern. A dropped connection triggers
            // one reopen attempt on the last address, and if that fails the method returns its
            // failure value.
            if (!Connected) {
                Log.Warn("Bluetooth not connected, trying to reconnect");
                if ((await TryToReopenAsync()).IsFailure) {
                    Log.Error("Bluetooth not connected");
                    return -1;
                }
            }

            return await _reader.ReadAsync(_blueToothClient, array, offset, count, cancellationToken);
        }

        public async Task<Maybe<Response>> ReadAsync(CancellationToken cancellationToken, byte[] expectedEnd = null) {
            Log.Debug($"Reading via BlueTooth. Cancelation requested: {cancellationToken.IsCancellationRequested}");

            if (!Connected) {
                Log.Warn("Bluetooth not connected, trying to reconnect");
                if ((await TryToReopenAsync()).IsFailure) {
                    Log.Error("Bluetooth not connected");
                    return default(Maybe<Response>);
                }
            }

            return await _reader.ReadAsync(_blueToothClient, cancellationToken, expectedEnd);
        }

        public async Task<Maybe<Response>> ReadAsync(byte[] protocolId, byte[] commandId,
            CancellationToken cancellationToken) {
            Log.Debug($"Reading via BlueTooth. Cancelation requested: {cancellationToken.IsCancellationRequested}");

            if (!Connected) {
                Log.Warn("Bluetooth not connected, trying to reconnect");
                if ((await TryToReopenAsync()).IsFailure) {
                    Log.Error("Bluetooth not connected");
                    return default(Maybe<Response>);
                }
            }

            return await _reader.ReadAsync(_blueToothClient, protocolId, commandId, cancellationToken);
        }

        public async Task<bool> WriteAsync(byte[] array, int offset, int count, CancellationToken cancellationToken) {
            Log.Debug("Writing Bluetooth array");

            if (!Connected) {
                Log.Warn("Bluetooth not connected, trying to reconnect");
                if ((await TryToReopenAsync()).IsFailure) {
                    Log.Error("Bluetooth not connected");
                    return false;
                }
            }

            return await _writer.WriteAsync(_blueToothClient, array, offset, count, cancellationToken);
        }

        public async Task<Result> WriteAsync(ICommand command, CancellationToken cancellationToken) {
            Log.Debug("Writing Bluetooth command");

            if (!Connected) {
                Log.Warn("Bluetooth not connected, trying to reconnect");
                if ((await TryToReopenAsync()).IsFailure) {
                    Log.Error("Bluetooth not connected");
                    return Result.Fail("Bluetooth not connected");
                }
            }

            return await _writer.WriteAsync(_blueToothClient, command, cancellationToken);
        }

        /// <summary>
        /// The text must parse as a Bluetooth address; the endpoint targets the serial port service
        /// on that device.
        /// </summary>
        private static Result<BluetoothEndPoint> CreateEndPoint(string portName) {
            if (!BluetoothAddress.TryParse(portName, out var btAddress)) {
                Log.Error($"Bluetooth link [{portName}]: Invalid bluetooth address");
                return Result.Fail<BluetoothEndPoint>("Invalid bluetooth address");
            }

            return Result.Ok(new BluetoothEndPoint(btAddress, BluetoothService.SerialPort));
        }

        /// <summary>
        /// Makes up to three connect attempts, each with a new client. Only error code 10022 is
        /// retried: retryCounter goes 1, 2, 3, so the third such error returns a failure. Any other
        /// exception fails at once. Waits 100 ms before the loop, 100 ms before each attempt and 10
        /// ms after each attempt that does not return.
        /// </summary>
        private async Task<Result> ConnectInternal(BluetoothEndPoint endpoint) {
            await Task.Delay(100).ConfigureAwait(false);
            var isConnected = false;
            var retryCounter = 1;

            while (!isConnected) {
                await Task.Delay(100).ConfigureAwait(false);
                try {
                    Log.Debug("Connecting");
                    _blueToothClient = new BluetoothClient();
                    _blueToothClient.Connect(endpoint);
                    isConnected = true;
                }
                catch (SocketException ex) when (ex.NativeErrorCode == 10022) {
                    // The failed client is disposed but stays assigned until the next attempt
                    // replaces it.
                    _blueToothClient.Dispose();
                    if (retryCounter < 3) {
                        Log.Warn($"Socket might still be in use. Trying to reconnect {retryCounter} out of 3 times");
                        retryCounter++;
                    }
                    else {
                        Log.Error($"{ex.Message}. Socket might still be in use, tried to connect 3 times");
                        return Result.Fail($"{ex.Message}. Socket might still be in use, tried to connect 3 times");
                    }
                }
                catch (Exception e) {
                    Log.Error(e.Message);
                    return Result.Fail(e.Message);
                }

                await Task.Delay(10).ConfigureAwait(false);
            }

            // Connect returned without throwing; the client's own Connected flag decides the
            // result.
            if (_blueToothClient.Connected)
                return Result.Ok();

            Log.Error("Failed to connect");
            return Result.Fail("Failed to connect");
        }
    }
}
