/*
 * Wraps a device connection so that each public operation (open, close, write, read, wait for
 * removal or wait for arrival) runs alone and never throws. Each one tries a one-slot semaphore
 * without waiting, folds an optional millisecond timeout into the caller's token, calls the
 * matching abstract Impl method, and logs the outcome. Cancellation or any exception becomes
 * false, or -1 for reads. Subclasses supply only the Impl methods and get the locking, deadlines
 * and logging from here. The semaphore is the only state the operations share, so a call made
 * while another is running fails at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using SerialPortWrapper;

namespace Jalterex.FirmwareUpdater
{
    public abstract class Port : IPort
    {
        /// <summary>
        /// Named after the port, so every entry from one instance carries its name, for example
        /// PORT[COM3]. It is protected so subclasses can write to the same logger.
        /// </summary>
        protected readonly Logger Log;
        /// <summary>
        /// One slot shared by all six public operations. Each takes it with a zero wait and
        /// releases it in its finally block, so at most one operation runs on this port at a time.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Creation is logged under the per-port logger before the properties are set. deviceType
        /// defaults to Unknown and can be changed later through SetDeviceType.
        /// </summary>
        protected Port(ConnectionType type, string name, DeviceType deviceType = DeviceType.Unknown)
        {
            Log = LogManager.GetLogger($"PORT[{name}]");
            Log.Info("Created");
            Type = type;
            Name = name;
            DeviceType = deviceType;
        }

        public ConnectionType Type { get; }
        public string Name { get; }
        /// <summary>
        /// The private setter means only SetDeviceType changes this after construction.
        /// </summary>
        public DeviceType DeviceType { get; private set; }

        /// <summary>
        /// Overwrites the device type without taking the operation lock, so it works even while an
        /// operation is running. Each change is logged.
        /// </summary>
        public void SetDeviceType(DeviceType deviceType)
        {
            Log.Info($"DeviceType <= {deviceType}");
            DeviceType = deviceType;
        }

        public async Task<bool> OpenAsync(int timeout, CancellationToken cancellationToken = default)
        {
            // Zero wait: a call made while another operation holds the lock fails at once instead
            // of queueing behind it, and so does a call whose token is already cancelled.
            if (cancellationToken.IsCancellationRequested || !await _lock.WaitAsync(0))
            {
                // The lock was not taken on this path, so nothing is released and no Impl method
                // is called.
                Log.Error("Open failed. Unable to aquire lock.");
                return false;
            }

            // Both stay null when no deadline is added. When the caller's token cannot be
            // cancelled, both end up referring to the same source.
            CancellationTokenSource timeoutCancellationTokenSource = null;
            CancellationTokenSource cancellationTokenSource = null;
            try
            {
                // Only a positive timeout adds a deadline; -1 (which the extension overloads pass
                // for none) and 0 both leave the caller's token as is. Example: timeout 5000 with
                // a cancellable caller token gives a linked token that fires at 5 s or on caller
                // cancellation, whichever comes first.
                if (timeout > 0)
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    timeoutCancellationTokenSource.CancelAfter(timeout);
                    // A token that can never be cancelled has nothing to link, so the timeout
                    // source's token is used alone.
                    cancellationTokenSource = cancellationToken.CanBeCanceled
                        ? CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token,
                            cancellationToken)
                        : timeoutCancellationTokenSource;
                    cancellationToken = cancellationTokenSource.Token;
                }

                // OpenImpl sees only the combined token. If it throws OperationCanceledException,
                // whether from the deadline or the caller, the catch turns it into false, so
                // callers cannot tell a timeout from a cancellation.
                var result = await OpenImpl(cancellationToken).ConfigureAwait(false);
                if (result) Log.Info("Opened");
                else Log.Error("Open failed.");
                return result;
            }
            catch (OperationCanceledException)
            {
                Log.Error("Open cancelled.");
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e, "Open failed.");
                return false;
            }
            finally
            {
                // The lock is released before the sources are disposed. When both variables hold
                // one source it is disposed twice, which CancellationTokenSource allows.
                _lock.Release();
                cancellationTokenSource?.Dispose();
                timeoutCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Applies the same gate, deadline and error mapping as OpenAsync around CloseImpl. A close
        /// attempted while a read, write or wait is running fails at once instead of waiting for it
        /// to finish.
        /// </summary>
        public async Task<bool> CloseAsync(int timeout, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested || !await _lock.WaitAsync(0))
            {
                Log.Error("Close failed. Unable to aquire lock.");
                return false;
            }

            CancellationTokenSource timeoutCancellationTokenSource = null;
            CancellationTokenSource cancellationTokenSource = null;
            try
            {
                if (timeout > 0)
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    timeoutCancellationTokenSource.CancelAfter(timeout);
                    cancellationTokenSource = cancellationToken.CanBeCanceled
                        ? CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token,
                            cancellationToken)
                        : timeoutCancellationTokenSource;
                    cancellationToken = cancellationTokenSource.Token;
                }

                var result = await CloseImpl(cancellationToken).ConfigureAwait(false);
                if (result) Log.Info("Closed");
                else Log.Error("Close failed.");
                return result;
            }
            catch (OperationCanceledException)
            {
                Log.Error("Close cancelled.");
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e, "Close failed.");
                return false;
            }
            finally
            {
                _lock.Release();
                cancellationTokenSource?.Dispose();
                timeoutCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Writes count bytes from array starting at offset through WriteImpl, with the same gate
        /// and deadline handling as OpenAsync. Lock contention is logged only as a warning here,
        /// and any failure, cancellation or exception comes back as false.
        /// </summary>
        public async Task<bool> WriteAsync(byte[] array, int offset, int count, int timeout,
            CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested || !await _lock.WaitAsync(0))
            {
                Log.Warn("Write failed. Unable to aquire lock.");
                return false;
            }

            CancellationTokenSource timeoutCancellationTokenSource = null;
            CancellationTokenSource cancellationTokenSource = null;
            try
            {
                if (timeout > 0)
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    timeoutCancellationTokenSource.CancelAfter(timeout);
                    cancellationTokenSource = cancellationToken.CanBeCanceled
                        ? CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token,
                            cancellationToken)
                        : timeoutCancellationTokenSource;
                    cancellationToken = cancellationTokenSource.Token;
                }

                // The payload is logged before the write is attempted, so the bytes of a failed
                // write still appear in the log.
                Log.Info($"Writing {count} bytes:\n{array.Pritify(offset, count)}");
                var result = await WriteImpl(array, offset, count, cancellationToken).ConfigureAwait(false);
                if (result) Log.Debug("Written.");
                else Log.Error("Write failed.");
                return result;
            }
            catch (OperationCanceledException)
            {
                Log.Error("Write cancelled");
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e, "Write failed.");
                return false;
            }
            finally
            {
                _lock.Release();
                cancellationTokenSource?.Dispose();
                timeoutCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Reads up to count bytes into array at offset through ReadImpl and returns the count it
        /// reports. -1 stands for lock contention, cancellation, timeout or an exception, and
        /// ReadRegexAsync treats any negative value as the end of its loop.
        /// </summary>
        public async Task<int> ReadAsync(byte[] array, int offset, int count, int timeout,
            CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested || !await _lock.WaitAsync(0))
            {
                Log.Error("Read failed. Unable to aquire lock.");
                return -1;
            }

            CancellationTokenSource timeoutCancellationTokenSource = null;
            CancellationTokenSource cancellationTokenSource = null;
            try
            {
                if (timeout > 0)
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    timeoutCancellationTokenSource.CancelAfter(timeout);
                    cancellationTokenSource = cancellationToken.CanBeCanceled
                        ? CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token,
                            cancellationToken)
                        : timeoutCancellationTokenSource;
                    cancellationToken = cancellationTokenSource.Token;
                }

                var value = await ReadImpl(array, offset, count, cancellationToken).ConfigureAwait(false);
                // Only a positive count is logged as data. A 0 or negative value from ReadImpl is
                // logged as an error but still returned unchanged.
                if (value > 0)
                    Log.Info($"Read {value} bytes:\n{array.Pritify(offset, value)}");
                else
                    Log.Error($"Read failed ({value})");
                return value;
            }
            catch (OperationCanceledException)
            {
                Log.Error("Read cancelled");
                return -1;
            }
            catch (Exception e)
            {
                Log.Error(e, "Read failed");
                return -1;
            }
            finally
            {
                _lock.Release();
                cancellationTokenSource?.Dispose();
                timeoutCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Applies the same gate, deadline and false-on-failure mapping to WaitForRemovalImpl. The
        /// lock is held for the whole wait, so every other operation on this port fails until it
        /// returns.
        /// </summary>
        public async Task<bool> WaitForRemovalAsync(int timeout, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested || !await _lock.WaitAsync(0))
            {
                Log.Error("Wait for removal failed. Unable to aquire lock.");
                return false;
            }

            CancellationTokenSource timeoutCancellationTokenSource = null;
            CancellationTokenSource cancellationTokenSource = null;
            try
            {
                if (timeout > 0)
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    timeoutCancellationTokenSource.CancelAfter(timeout);
                    cancellationTokenSource = cancellationToken.CanBeCanceled
                        ? CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token,
                            cancellationToken)
                        : timeoutCancellationTokenSource;
                    cancellationToken = cancellationTokenSource.Token;
                }

                // Logged before the wait starts, so a long wait shows up in the log as begun but
                // not finished.
                Log.Info("Waiting for removal ...");
                var result = await WaitForRemovalImpl(cancellationToken).ConfigureAwait(false);
                if (result) Log.Info("Wait for removal completed.");
                else Log.Error("Wait for removal failed.");
                return result;
            }
            catch (OperationCanceledException)
            {
                Log.Error("Wait for removal cancelled.");
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e, "Wait for removal failed.");
                return false;
            }
            finally
            {
                _lock.Release();
                cancellationTokenSource?.Dispose();
                timeoutCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// The counterpart of WaitForRemovalAsync for WaitForArrivalImpl. With the -1 timeout that
        /// the extension overloads pass by default, no deadline is added, so the wait lasts until
        /// WaitForArrivalImpl returns or the caller cancels.
        /// </summary>
        public async Task<bool> WaitForArrivalAsync(int timeout, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested || !await _lock.WaitAsync(0))
            {
                Log.Error("Wait for arrival failed. Unable to aquire lock.");
                return false;
            }

            CancellationTokenSource timeoutCancellationTokenSource = null;
            CancellationTokenSource cancellationTokenSource = null;
            try
            {
                if (timeout > 0)
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    timeoutCancellationTokenSource.CancelAfter(timeout);
                    cancellationTokenSource = cancellationToken.CanBeCanceled
                        ? CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token,
                            cancellationToken)
                        : timeoutCancellationTokenSource;
                    cancellationToken = cancellationTokenSource.Token;
                }

                Log.Info("Waiting for arrival ...");
                var result = await WaitForArrivalImpl(cancellationToken).ConfigureAwait(false);
                if (result) Log.Info("Wait for arrival completed.");
                else Log.Error("Wait for arrival failed.");
                return result;
            }
            catch (OperationCanceledException)
            {
                Log.Error("Wait for arrival cancelled.");
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e, "Wait for arrival failed.");
                return false;
            }
            finally
            {
                _lock.Release();
                cancellationTokenSource?.Dispose();
                timeoutCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// A virtual no-op that subclasses can override.
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Each Impl method receives the combined token and runs while the lock is held, so Impl
        /// methods never run concurrently on one instance. Any exception they throw is caught and
        /// logged by the public wrapper.
        /// </summary>
        protected abstract Task<bool> OpenImpl(CancellationToken cancellationToken);
        protected abstract Task<bool> CloseImpl(CancellationToken cancellationToken);

        protected abstract Task<bool> WriteImpl(byte[] array, int offset, int count,
            CancellationToken cancellationToken);

        /// <summary>
        /// Returns the number of bytes placed in array from offset. ReadAsync passes a non-positive
        /// result through as is and logs it as a failure.
        /// </summary>
        protected abstract Task<int> ReadImpl(byte[] array, int offset, int count, CancellationToken cancellationToken);
        protected abstract Task<bool> WaitForRemovalImpl(CancellationToken cancellationToken);
        protected abstract Task<bool> WaitForArrivalImpl(CancellationToken cancellationToken);
    }
}
