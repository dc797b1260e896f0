namespace MelviLin.DTOs.Authentication;

/// <summary>
/// Asks for a PIN to be sent to the e-mail address within the unit named by its key.
/// </summary>
public class StartPinVerificationDTO
{
    public string? Email { get; set; }
    public string? UnitKey { get; set; }
}
