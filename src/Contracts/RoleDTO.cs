/*
 * Carries a role's id, name, unit id and optional description; Name is required, so object
 * initializers must set it.
 */
using System.ComponentModel.DataAnnotations;

namespace MiriMex.Authenticator.Client.Contracts
{
    public class RoleDTO
    {
        public int Id { get; set; }
        public required string Name { get; set; }
        public int UnitId { get; set; }
        public string? Description { get; set; }
    }
}
