/*
 * Carries one permission's id, optional name and description, and an active flag.
 */
using System.ComponentModel.DataAnnotations;

namespace MiriMex.Authenticator.Client.Contracts
{
    public class PermissionDTO
    {
        public int Id { get; set; }

        public string? Name { get; set; }
        public string? Description { get; set; }

        public bool Active { get; set; }
    }
}
