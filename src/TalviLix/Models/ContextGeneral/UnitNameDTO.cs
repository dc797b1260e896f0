namespace TalviLix.Models.ContextGeneral;

/// <summary>
/// A unit's id and name.
/// </summary>
public class UnitNameDTO
{
    public int Id { get; set; }
    public string? Name { get; set; }
}
