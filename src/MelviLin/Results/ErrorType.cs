/*
 * Error categories for results, numbered 0 to 3, so default(ErrorType) is Failure.
 */
namespace MelviLin.Results;

public enum ErrorType
{
    Failure = 0,
    NotFound = 1,
    Problem = 2,
    Conflict = 3
}
