namespace MelviLin.DTOs.Authentication;

/// <summary>
/// Completes a PIN login with the PIN that was sent.
/// </summary>
public record PinLoginDTO(string EmailOrUsername, string Cif, string Pin);
