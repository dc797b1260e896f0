/*
 * Flattened role permissions: a role name and a list of permission strings, both null until
 * assigned.
 */
using System.ComponentModel.DataAnnotations;

namespace MiriMex.Authenticator.Client.Contracts
{
    public class RolePermissionsSimplifiedDTO
    {
        public string RoleName { get; set; }
        public List<string> Permissions { get; set; }
    }
}
