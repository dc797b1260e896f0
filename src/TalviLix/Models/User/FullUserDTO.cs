namespace TalviLix.Models.User;

/// <summary>
/// A user account as administered within a unit.
/// </summary>
public class FullUserDTO
{
    public int Id { get; set; }
    public int? UnitId { get; set; }
    public string? UserName { get; set; }
    public string? EmailAddress { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool? IsActive { get; set; }
}
