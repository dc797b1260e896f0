namespace MelviLin.Models;

/// <summary>
/// One entry of a simple list, such as a user id and the name shown for it.
/// </summary>
public class KeyValue
{
    public int Key { get; set; }
    public string? Value { get; set; }
}
