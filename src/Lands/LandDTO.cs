/*
 * Models a land record and its owners. LandDTO carries identifiers, land use category fields,
 * surface values, optional quality and location codes, an active flag, timestamps, a Version
 * number and a list of owners. Each LandOwnerDTO points at a land and optionally at a person or
 * company, with a share quota, a name and a year.
 */
using System.ComponentModel.DataAnnotations;

namespace MiriMex.Authenticator.Client.Lands;

public class LandOwnerDTO
{
    public int Id { get; set; }
    public int LandId { get; set; }
    public int? AuthPersonId { get; set; }
    public int? AuthCompanyId { get; set; }
    public string? OwnerName { get; set; }
    /// <summary>
    /// Defaults to 1 when no quota is set.
    /// </summary>
    public decimal ShareQuota { get; set; } = 1m;
    public int Year { get; set; }
}

public class LandDTO
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public string? Name { get; set; }
    public string? CadastralNumber { get; set; }
    public string? ProvisionalCadastralNumber { get; set; }
    public string? TopographicNumber { get; set; }
    public string? LandBookNumber { get; set; }
    public string? PropertyTitle { get; set; }
    public int? LandUseCategoryId { get; set; }
    public string? LandUseCategoryCode { get; set; }
    public string? LandUseCategoryName { get; set; }
    public decimal IntravilanSurfaceM2 { get; set; }
    public decimal ExtravilanSurfaceM2 { get; set; }
    /// <summary>
    /// A separately settable value; nothing here derives it from the intravilan and extravilan
    /// values.
    /// </summary>
    public decimal TotalSurfaceM2 { get; set; }
    public int? QualityClass { get; set; }
    public int? Score { get; set; }
    public int? CountyCode { get; set; }
    public int? SettlementCode { get; set; }
    public int? AddressId { get; set; }
    /// <summary>
    /// New instances default to active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public int Version { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<LandOwnerDTO> Owners { get; set; } = [];
}
