namespace TalviLix.Models.User.DTOs;

/// <summary>
/// The person or company and the bank account a third party resolved to.
/// </summary>
public class ThirdPartyResolveResult
{
    public int? PersonId { get; set; }
    public int? CompanyId { get; set; }
    public int? BankAccountId { get; set; }
}
