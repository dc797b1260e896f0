namespace TalviLix.Models.ContextGeneral;

/// <summary>
/// A unit (an institution using the service), with its unique key and CIF.
/// </summary>
public class UnitDTO
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? UniqueIdentifier { get; set; }
    public string? Cif { get; set; }
    public bool? IsActive { get; set; }
}
