namespace TalviLix.Models.ContextGeneral;

/// <summary>
/// A person of a unit, with the CNP.
/// </summary>
public class PersonDTO
{
    public int Id { get; set; }
    public int? UnitId { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Cnp { get; set; }
    public bool? IsActive { get; set; }
}
