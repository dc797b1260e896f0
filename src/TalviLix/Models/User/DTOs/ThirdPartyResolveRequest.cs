namespace TalviLix.Models.User.DTOs;

/// <summary>
/// A third party to find or create: its name, code (a CNP or a CUI) and IBAN.
/// </summary>
public class ThirdPartyResolveRequest
{
    public string? Name { get; set; }
    public string? Code { get; set; }
    public string? Iban { get; set; }
}
