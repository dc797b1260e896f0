namespace MelviLin.DTOs.Authentication;

/// <summary>
/// A PIN to check against the one sent for the e-mail address and unit.
/// </summary>
public class PinVerificationDTO
{
    public string? Email { get; set; }
    public string? UnitKey { get; set; }
    public string? PinCode { get; set; }
}
