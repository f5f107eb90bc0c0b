/*
 * Adapts Stream.BeginRead and EndRead to a cancellable Task<int>. A State object owns a
 * TaskCompletionSource and a token registration. Cancellation marks the task cancelled without
 * touching the stream, so the underlying read is left to finish by itself. The read callback
 * disposes the registration and sets either the byte count or the EndRead exception. Both paths
 * use TrySet, so whichever comes first decides the task's outcome.
 */
namespace SerialPortWrapper
{
    internal static class StreamReadAsyncWithCancellationOperator
    {
        public static Task<int> ReadAsyncWithCancellation(this Stream stream, byte[] array, int offset, int count,
            CancellationToken cancellationToken)
        {
            var state = new State(stream, cancellationToken);
            // The callback gets its State back through AsyncState, the last argument here.
            stream.BeginRead(array, offset, count, x => ((State) x.AsyncState).Complete(x), state);
            return state.Task;
        }

        private sealed class State
        {
            private readonly TaskCompletionSource<int> _completion;
            private readonly CancellationTokenRegistration _registration;
            private readonly Stream _stream;

            public State(Stream stream, CancellationToken cancellationToken)
            {
                _stream = stream;
                _completion = new TaskCompletionSource<int>();
                // A token that can never cancel gets an empty registration, whose Dispose does
                // nothing.
                _registration = cancellationToken.CanBeCanceled
                    ? cancellationToken.Register(x => ((State) x).Cancel(), this)
                    : new CancellationTokenRegistration();
            }

            public Task<int> Task => _completion.Task;

            private void Cancel()
            {
                _completion.TrySetCanceled();
                _registration.Dispose();
            }

            public void Complete(IAsyncResult asyncResult)
            {
                // Disposing first stops a later cancellation from firing once the read has
                // finished.
                _registration.Dispose();
                try
                {
                    var result = _stream.EndRead(asyncResult);
                    _completion.TrySetResult(result);
                }
                catch (Exception e)
                {
                    _completion.TrySetException(e);
                }
            }
        }
    }
}
