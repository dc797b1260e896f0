namespace TalviLix.Models.User;

/// <summary>
/// Sign-in with user name and password.
/// </summary>
public class AuthenticateRequest
{
    public string? UserName { get; set; }
    public string? Password { get; set; }
}
