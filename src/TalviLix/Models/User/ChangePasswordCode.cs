namespace TalviLix.Models.User;

/// <summary>
/// The code sent for a password change, with the new password.
/// </summary>
public class ChangePasswordCode
{
    public string? Email { get; set; }
    public string? Code { get; set; }
    public string? NewPassword { get; set; }
}
