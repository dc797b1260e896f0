namespace TalviLix.Models.ContextGeneral;

/// <summary>
/// A report definition.
/// </summary>
public class AuthReportReport
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}
