namespace MelviLin.Results;

/// <summary>
/// A <see cref="Result"/> that carries a value on success; on failure the value is default.
/// </summary>
public class Result<T> : Result
{
    internal Result(T value, bool isSuccess, Error? error)
        : base(isSuccess, error)
    {
        Value = value;
    }

    public T Value { get; }
}
