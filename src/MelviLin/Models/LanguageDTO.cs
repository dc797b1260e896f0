namespace MelviLin.Models;

/// <summary>
/// A user interface language.
/// </summary>
public class LanguageDTO
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
}
