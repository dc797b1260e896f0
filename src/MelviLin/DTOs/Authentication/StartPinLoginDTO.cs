namespace MelviLin.DTOs.Authentication;

/// <summary>
/// Starts a PIN login for a user, named by e-mail or user name, of the unit with the given CIF.
/// </summary>
public record StartPinLoginDTO(string EmailOrUsername, string Cif);
