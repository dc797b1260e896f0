namespace TalviLix.Models.User;

/// <summary>
/// An identity paper: its series and number, and when it was issued and expires.
/// </summary>
public class PaperDTO
{
    public int Id { get; set; }
    public string? Series { get; set; }
    public string? Number { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
}
