namespace TalviLix.Models.User;

/// <summary>
/// A signed-in user with the JWT and the refresh token issued.
/// </summary>
public class AuthenticateResponse
{
    public int Id { get; set; }
    public string? UserName { get; set; }
    public string? JwtToken { get; set; }
    public string? RefreshToken { get; set; }
}
