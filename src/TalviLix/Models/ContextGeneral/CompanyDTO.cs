/*
 * Plain settable data shape for a company, with every field but Id nullable, so an absent value
 * reads as null rather than zero or false.
 */
namespace TalviLix.Models.ContextGeneral;

public class CompanyDTO
{
    public int Id { get; set; }
    public int? UnitId { get; set; }
    public string? Name { get; set; }
    public string? Cif { get; set; }
    public string? Website { get; set; }
    public string? EmailAddress { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Nirc { get; set; }
    public decimal? SocialCapital { get; set; }
    public bool? IsActive { get; set; }
    public bool? IsVATPayer { get; set; }
    public int? CompanyTypeId { get; set; }
    /// <summary>
    /// Nests AddressDTO entries; a null list and an empty list are distinct states.
    /// </summary>
    public List<AddressDTO>? Addresses { get; set; }
}
