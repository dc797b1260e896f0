namespace TalviLix.Models.User.DTOs;

/// <summary>
/// A bank; Code is the bank code an IBAN carries.
/// </summary>
public class BankDTO
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Code { get; set; }
}
