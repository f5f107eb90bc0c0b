namespace Configurator.Shared.Functional
{
    /// <summary>
    /// A value that may be missing. The default instance, and one made from null, has no value.
    /// </summary>
    public readonly struct Maybe<T>
    {
        private readonly T _value;

        public Maybe(T value)
        {
            _value = value;
            HasValue = value != null;
        }

        public bool HasValue { get; }

        public T Value => HasValue ? _value : throw new InvalidOperationException("Maybe has no value.");

        public static implicit operator Maybe<T>(T value) => new Maybe<T>(value);
    }
}
