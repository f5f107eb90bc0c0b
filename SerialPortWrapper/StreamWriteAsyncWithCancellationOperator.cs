/*
 * Applies the same cancellable Begin/End pattern to writes, giving a plain Task. Cancellation sets
 * the task cancelled without touching the stream. The write callback disposes the token
 * registration and either completes the task or passes on the EndWrite exception. Both sides use
 * TrySet, so the first to finish decides the outcome.
 */
namespace SerialPortWrapper
{
    internal static class StreamWriteAsyncWithCancellationOperator
    {
        public static Task WriteAsyncWithCancellation(this Stream stream, byte[] array, int offset, int count,
            CancellationToken cancellationToken)
        {
            var state = new State(stream, cancellationToken);
            stream.BeginWrite(array, offset, count, x => ((State) x.AsyncState).Complete(x), state);
            return state.Task;
        }

        private sealed class State
        {
            /// <summary>
            /// A byte-typed completion source exposed only as Task; the 0 set on success carries no
            /// meaning.
            /// </summary>
            private readonly TaskCompletionSource<byte> _completion;
            private readonly CancellationTokenRegistration _registration;
            private readonly Stream _stream;

            public State(Stream stream, CancellationToken cancellationToken)
            {
                _stream = stream;
                _completion = new TaskCompletionSource<byte>();
                _registration = cancellationToken.CanBeCanceled
                    ? cancellationToken.Register(x => ((State) x).Cancel(), this)
                    : new CancellationTokenRegistration();
            }

            public Task Task => _completion.Task;

            private void Cancel()
            {
                _completion.TrySetCanceled();
                _registration.Dispose();
            }

            public void Complete(IAsyncResult asyncResult)
            {
                // The registration is dropped before EndWrite so a cancellation arriving after
                // completion does nothing.
                _registration.Dispose();
                try
                {
                    _stream.EndWrite(asyncResult);
                    _completion.TrySetResult(0);
                }
                catch (Exception e)
                {
                    _completion.TrySetException(e);
                }
            }
        }
    }
}
