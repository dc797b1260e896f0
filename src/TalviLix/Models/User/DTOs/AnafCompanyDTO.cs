namespace TalviLix.Models.User.DTOs;

/// <summary>
/// Company data from the public company register, by CUI; Found is false when the register has none.
/// </summary>
public class AnafCompanyDTO
{
    public string? Cui { get; set; }
    public bool Found { get; set; }
    public string? Name { get; set; }
}
