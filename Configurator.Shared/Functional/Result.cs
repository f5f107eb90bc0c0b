namespace Configurator.Shared.Functional
{
    /// <summary>
    /// The outcome of an operation: success, or failure with an error message.
    /// </summary>
    public class Result
    {
        protected Result(bool isSuccess, string error)
        {
            IsSuccess = isSuccess;
            Error = error;
        }

        public bool IsSuccess { get; }

        public bool IsFailure => !IsSuccess;

        public string Error { get; }

        public static Result Ok() => new Result(true, null);

        public static Result Fail(string message) => new Result(false, message);

        public static Result<T> Ok<T>(T value) => new Result<T>(value, true, null);

        public static Result<T> Fail<T>(string message) => new Result<T>(default, false, message);
    }

    /// <summary>
    /// A result that carries a value on success.
    /// </summary>
    public class Result<T> : Result
    {
        internal Result(T value, bool isSuccess, string error)
            : base(isSuccess, error)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public static class ResultExtensions
    {
        /// <summary>
        /// Runs the function with the value only when the result succeeded; a failure is passed on.
        /// </summary>
        public static async Task<Result> OnSuccess<T>(this Result<T> result, Func<T, Task<Result>> func)
        {
            if (result.IsFailure)
            {
                return result;
            }
            return await func(result.Value).ConfigureAwait(false);
        }
    }
}
