namespace MelviLin.Models;

/// <summary>
/// The service's answer to a change: a message, and Err set when the change failed.
/// </summary>
public class ResponseDetailDTO
{
    public ResponseDetailDTO()
    {
    }

    public ResponseDetailDTO(string? message, bool isErr = false)
    {
        Message = message;
        Err = isErr;
    }

    public string? Message { get; set; }
    public bool Err { get; set; }
}
