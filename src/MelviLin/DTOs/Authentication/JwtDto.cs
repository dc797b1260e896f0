namespace MelviLin.DTOs.Authentication;

/// <summary>
/// A raw JWT to be checked.
/// </summary>
public record JwtDto(string Jwt);
