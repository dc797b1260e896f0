/*
 * Carries one postal address as settable properties: an integer Id that starts at zero, and
 * nullable text for each other part, Number included.
 */
namespace TalviLix.Models.ContextGeneral;

/// <summary>
/// A postal address.
/// </summary>
public class AddressDTO
{
    public int Id { get; set; }
    public string? County { get; set; }
    public string? Settlement { get; set; }
    public string? Street { get; set; }
    public string? Number { get; set; }
    public string? PostalCode { get; set; }
}
