namespace TalviLix.Models.User;

/// <summary>
/// The e-mail address a reset message goes to.
/// </summary>
public class ResetPasswordRequestDTO
{
    public string? Email { get; set; }
}
