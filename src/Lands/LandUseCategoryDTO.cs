/*
 * Describes one land use category: id, code, name, an agricultural flag and a DisplayOrder value;
 * Code and Name are null until set.
 */
using System.ComponentModel.DataAnnotations;

namespace MiriMex.Authenticator.Client.Lands;

public class LandUseCategoryDTO
{
    public int Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public bool IsAgricultural { get; set; }
    public int DisplayOrder { get; set; }
}
