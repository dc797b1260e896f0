namespace MelviLin.DTOs.Authentication;

/// <summary>
/// Exchanges a refresh token for a new JWT valid for the given minutes.
/// </summary>
public class RefreshRequest
{
    public string? RefreshToken { get; set; }
    public string? InstallId { get; set; }
    public int ValidJwtMinutes { get; set; }
}
