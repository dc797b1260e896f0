/*
 * Flat record of a role held by a user: role id, name, unit id, user name and description, with
 * only the two ids non-nullable.
 */
using System.ComponentModel.DataAnnotations;

namespace MiriMex.Authenticator.Client.Contracts
{
    public class UserRoleDTO
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public int UnitId { get; set; }

        public string? UserName { get; set; }
        public string? Description { get; set; }
    }
}
