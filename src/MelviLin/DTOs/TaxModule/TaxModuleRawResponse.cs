namespace MelviLin.DTOs.TaxModule;

/// <summary>
/// The tax module's answer as it came: the status, the body on success, the error otherwise.
/// IsConfigured stays null when the error body carries no such flag.
/// </summary>
public class TaxModuleRawResponse
{
    public int StatusCode { get; set; }
    public string? Body { get; set; }
    public string? ErrorMessage { get; set; }
    public bool? IsConfigured { get; set; }
}
