namespace MelviLin.Results;

/// <summary>
/// Why a <see cref="Result"/> failed: a code (the HTTP status for client calls) and a description.
/// </summary>
public sealed record Error(string Code, string Description, ErrorType Type)
{
    public static Error Problem(string code, string description) => new(code, description, ErrorType.Problem);
}
