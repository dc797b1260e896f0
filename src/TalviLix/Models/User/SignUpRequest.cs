namespace TalviLix.Models.User;

/// <summary>
/// A new account.
/// </summary>
public class SignUpRequest
{
    public string? UserName { get; set; }
    public string? EmailAddress { get; set; }
    public string? Password { get; set; }
}
