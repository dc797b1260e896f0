/*
 * Request carrying a land id, a year and the owner entries to set; Owners starts as an empty list.
 */
using System.ComponentModel.DataAnnotations;

namespace MiriMex.Authenticator.Client.Lands;

public class SetLandOwnersRequest
{
    public int LandId { get; set; }
    public int Year { get; set; }
    public List<LandOwnerDTO> Owners { get; set; } = [];
}
