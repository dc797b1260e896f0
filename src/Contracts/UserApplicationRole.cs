/*
 * Links one user's id, name and email to an optional unit and an optional role with its
 * permissions; UnitId and RolePermissions may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace MiriMex.Authenticator.Client.Contracts
{
    public class UserApplicationRole
    {
        public int UserId { get; set; }
        public string? UserName { get; set; }
        public int? UnitId { get; set; }

        public string? UserEmail { get; set; }
        public RolePermissionsDTO? RolePermissions { get; set; }
    }
}
