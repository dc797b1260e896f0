/*
 * Describes a locality attached to a unit: county and settlement codes with names, an optional
 * SirutaCode, a main flag, an optional rank and label, a default zone, and zones each holding a
 * zone string and description. Zone defaults to an empty string and Zones to an empty list.
 */
using System.ComponentModel.DataAnnotations;

namespace MiriMex.Authenticator.Client.Contracts;

public class UnitLocalityZoneDTO
{
    public string Zone { get; set; } = "";
    public string? Description { get; set; }
}

public class UnitLocalityDTO
{
    public int Id { get; set; }
    public int CountyCode { get; set; }
    public string? County { get; set; }
    public int SettlementCode { get; set; }
    public string? Settlement { get; set; }
    public int? SirutaCode { get; set; }
    public bool IsMain { get; set; }
    public short? Rank { get; set; }
    public string? RankLabel { get; set; }
    public string? DefaultZone { get; set; }

    public List<UnitLocalityZoneDTO> Zones { get; set; } = [];
}
