/*
 * Supplies a cancellation token that cancels itself after a fixed number of milliseconds. The
 * one-shot timer, an explicit Dispose and cancellation of the token all lead to the same Dispose
 * path. That path cancels the token if needed and releases the timer, the registration and the
 * source. Disposing before the time is up therefore cancels the token early.
 */
using System;
using System.Threading;

namespace Jalterex.FirmwareUpdater
{
    public sealed class TimeCancellation
        : IDisposable
    {
        /**
         * Fields
         */
        private readonly CancellationToken _cancellationToken;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly CancellationTokenRegistration _registration;
        private readonly Timer _timer;
        /// <summary>
        /// Set to 1 by the first Dispose call through Interlocked.Exchange; later calls return at
        /// once.
        /// </summary>
        private int _disposed;


        /**
         * Constructors
         */
        private TimeCancellation(int timeout)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            // A period of -1 makes the timer fire only once; a timeout of -1 never fires by
            // itself.
            _timer = new Timer(x => ((TimeCancellation) x).OnTimerCallback(), this, timeout, -1);
            _registration = _cancellationToken.Register(x => ((TimeCancellation) x).OnCancellation(), this, false);
        }

        /**
         * Properties
         */
        public CancellationToken Token
        {
            get
            {
                return _cancellationToken;
            }
        }

        /**
         * Methods
         */
        public void Dispose()
        {
            Dispose(true);
        }

        /**
         * Static methods
         */
        public static TimeCancellation FromTimeSpan(TimeSpan timeout)
        {
            // Example: 1.5 s is 15,000,000 ticks, and dividing by 10,000 ticks per millisecond
            // gives 1500.
            return new TimeCancellation(
                (int) (timeout.Ticks / TimeSpan.TicksPerMillisecond));
        }

        public static TimeCancellation FromMilliseconds(int milliseconds)
        {
            return new TimeCancellation(milliseconds);
        }

        /**
         * Events
         */
        private void OnTimerCallback()
        {
            Dispose(true);
        }

        private void OnCancellation()
        {
            Dispose(true);
        }

        /**
         * Dispose
         */
        ~TimeCancellation()
        {
            Dispose(false);
        }

        private void Dispose(bool isDisposing)
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }
            if (isDisposing == true)
            {
                GC.SuppressFinalize(this);
            }
            try
            {
                if (_cancellationToken.IsCancellationRequested == false)
                {
                    // Cancel runs the registered callback, which calls Dispose again and returns
                    // at once because _disposed is already 1.
                    _cancellationTokenSource.Cancel();
                }
            }
            finally
            {
                _timer.Dispose();
                _registration.Dispose();
                _cancellationTokenSource.Dispose();
            }
        }
    }
}
