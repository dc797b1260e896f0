namespace TalviLix.Models.User;

/// <summary>
/// The user the credentials belong to, and whether a second factor is still needed.
/// </summary>
public class PreAuthenticateResponse
{
    public int UserId { get; set; }
    public bool RequiresTwoFactor { get; set; }
}
