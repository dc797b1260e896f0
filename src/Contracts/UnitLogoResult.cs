/*
 * Holds a logo's bytes, content type and variant; the defaults are no bytes, a generic binary type
 * and UnitLogoVariants.Default.
 */
using System.ComponentModel.DataAnnotations;

namespace MiriMex.Authenticator.Client.Contracts;

public class UnitLogoResult
{
    public byte[] Content { get; set; } = [];
    public string ContentType { get; set; } = "application/octet-stream";
    public string Variant { get; set; } = UnitLogoVariants.Default;
}
