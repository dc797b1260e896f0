/*
 * Pairs one role with its list of permission records; both properties stay null until assigned.
 */
using System.ComponentModel.DataAnnotations;

namespace MiriMex.Authenticator.Client.Contracts
{
    public class RolePermissionsDTO
    {
        public RoleDTO Role { get; set; }
        public List<PermissionDTO> Permissions { get; set; }
    }
}
