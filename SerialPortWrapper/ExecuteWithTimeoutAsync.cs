namespace SerialPortWrapper;

/// <summary>
/// Runs a function with a token cancelled by either a timer or the caller's token, whichever fires
/// first.
/// </summary>
public static class ExecuteWithTimeoutAsync
{
    /// <summary>
    /// Execute async function with timeout and cancellation
    /// </summary>
    /// <param name="function">The function to execute with timeout and cancellation. </param>
    /// <param name="timeout">The timeout in milliseconds.</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
    /// <exception cref="OperationCanceledException">If the function runtime is longer then specified timeout</exception>
    public static async Task ExecuteAsync(Func<CancellationToken, Task> function, int timeout, CancellationToken cancellationToken)
    {
        var ctr = default(CancellationTokenRegistration);
        CancellationTokenSource? cts = null;
        Timer? timer = null;

        try
        {
            // A linked source of its own lets the timer cancel the work without touching the
            // caller's token.
            cts = new CancellationTokenSource();
            // The timeout is one-shot and in milliseconds; Timeout.Infinite disables it and 0
            // cancels almost at once.
            timer = new Timer(x => ((CancellationTokenSource?)x)!.Cancel(), cts, timeout, Timeout.Infinite);
            
            if (cancellationToken.CanBeCanceled)
                ctr = cancellationToken.Register(x => ((CancellationTokenSource?)x)!.Cancel(), cts);

            // Cancellation takes effect only if the function observes the token, typically by
            // throwing OperationCanceledException.
            await function(cts.Token).ConfigureAwait(false);
        }
        finally
        {
            // The registration and timer are disposed before the source, so neither can cancel a
            // disposed source.
            await ctr.DisposeAsync();
            if (timer != null)
                await timer.DisposeAsync();
            cts?.Dispose();
        }
    }

    /// <summary>
    /// Execute async function with timeout and cancellation
    /// </summary>
    /// <param name="function">The function to execute with timeout and cancellation. </param>
    /// <param name="state">The state to pass to the function.</param>
    /// <param name="timeout">The timeout in milliseconds.</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
    /// <typeparam name="TState">The type of the state to pass to the functions.</typeparam>
    /// <exception cref="OperationCanceledException">If the function runtime is longer then specified timeout</exception>
    public static async Task ExecuteAsync<TState>(Func<TState, CancellationToken, Task> function, TState state, int timeout, CancellationToken cancellationToken)
    {
        var ctr = default(CancellationTokenRegistration);
        CancellationTokenSource? cts = null;
        Timer? timer = null;

        try
        {
            cts = new CancellationTokenSource();
            timer = new Timer(x => ((CancellationTokenSource?)x)!.Cancel(), cts, timeout, Timeout.Infinite);

            if (cancellationToken.CanBeCanceled)
                ctr = cancellationToken.Register(x => ((CancellationTokenSource?)x)!.Cancel(), cts);

            await function(state, cts.Token).ConfigureAwait(false);
        }
        finally
        {
            await ctr.DisposeAsync();
            if (timer != null)
                await timer.DisposeAsync();
            cts?.Dispose();
        }
    }

    /// <summary>
    /// Execute async function with timeout and cancellation
    /// </summary>
    /// <param name="function">The function to execute with timeout and cancellation. </param>
    /// <param name="timeout">The timeout in milliseconds.</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
    /// <typeparam name="T">The type of the result of operation.</typeparam>
    /// <returns>The result of the operation.</returns>
    /// <exception cref="OperationCanceledException">If the function runtime is longer then specified timeout</exception>
    public static async Task<T> ExecuteAsync<T>(Func<CancellationToken, Task<T>> function, int timeout, CancellationToken cancellationToken)
    {
        var ctr = default(CancellationTokenRegistration);
        CancellationTokenSource? cts = null;
        Timer? timer = null;

        try
        {
            cts = new CancellationTokenSource();
            timer = new Timer(x => ((CancellationTokenSource?)x)!.Cancel(), cts, timeout, Timeout.Infinite);

            if (cancellationToken.CanBeCanceled)
                ctr = cancellationToken.Register(x => ((CancellationTokenSource?)x)!.Cancel(), cts);

            return await function(cts.Token).ConfigureAwait(false);
        }
        finally
        {
            // Disposing a default registration does nothing, so this check only saves the call.
            if (ctr != default)
                await ctr.DisposeAsync();

            if (timer != null)
                await timer.DisposeAsync();

            cts?.Dispose();
        }
    }

    /// <summary>
    /// Execute async function with timeout and cancellation
    /// </summary>
    /// <param name="function">The function to execute with timeout and cancellation. </param>
    /// <param name="state">The state to pass to the function.</param>
    /// <param name="timeout">The timeout in milliseconds.</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
    /// <typeparam name="T">The type of the result of operation.</typeparam>
    /// <typeparam name="TState">The type of the state to pass to the functions.</typeparam>
    /// <returns>The result of the operation.</returns>
    /// <exception cref="OperationCanceledException">If the function runtime is longer then specified timeout</exception>
    public static async Task<T> ExecuteAsync<T, TState>(Func<TState, CancellationToken, Task<T>> function, TState state, int timeout, CancellationToken cancellationToken)
    {
        CancellationTokenRegistration ctr = default;
        CancellationTokenSource? cts = null;
        Timer? timer = null;

        try
        {
            cts = new CancellationTokenSource();
            timer = new Timer(x => ((CancellationTokenSource?)x)!.Cancel(), cts, timeout, Timeout.Infinite);

            if (cancellationToken.CanBeCanceled)
                ctr = cancellationToken.Register(x => ((CancellationTokenSource?)x)!.Cancel(), cts);

            // The state is passed through so callers can avoid a capturing lambda.
            return await function(state, cts.Token).ConfigureAwait(false);
        }
        finally
        {
            await ctr.DisposeAsync();
            if (timer != null)
                await timer.DisposeAsync();
            cts?.Dispose();
        }
    }
}
