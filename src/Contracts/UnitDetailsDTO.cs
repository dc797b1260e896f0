/*
 * Holds per-unit settings tied to UnitId: UI theme, storage provider, logo options, and optional
 * SectorBugetarId, PreferredBankId and budget source ids. Both lists start empty, so callers can
 * enumerate them without null checks.
 */
using System.ComponentModel.DataAnnotations;

namespace MiriMex.Authenticator.Client.Contracts;

public class UnitDetailsDTO
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public string? DevExtremeTheme { get; set; }
    public bool DefaultAddClientAsCompany { get; set; }
    public string? FileStorageProvider { get; set; }
    public bool UseLogoInUi { get; set; }
    public List<string> LogoVariants { get; set; } = [];
    public int? SectorBugetarId { get; set; }
    public List<int> BudgetSourceIds { get; set; } = [];
    public int? PreferredBankId { get; set; }
}
