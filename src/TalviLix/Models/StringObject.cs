namespace TalviLix.Models;

/// <summary>
/// A single text value sent as a JSON object.
/// </summary>
public class StringObject
{
    public string? Value { get; set; }
}
