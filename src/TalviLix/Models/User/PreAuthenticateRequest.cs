namespace TalviLix.Models.User;

/// <summary>
/// First sign-in step: the user name and password to check.
/// </summary>
public class PreAuthenticateRequest
{
    public string? UserName { get; set; }
    public string? Password { get; set; }
}
