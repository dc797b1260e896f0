namespace TalviLix.Models.User.DTOs;

/// <summary>
/// A bank account, owned by a company or a person.
/// </summary>
public class BankAccountDTO
{
    public int Id { get; set; }
    public string? Iban { get; set; }
    public int? BankId { get; set; }
    public int? CompanyId { get; set; }
    public int? PersonId { get; set; }
}
