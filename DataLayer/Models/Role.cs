/*
 * Role-based access: a role belongs to one user and holds Permission rows, each granting view,
 * add, edit and delete flags on one AppService area. The areas are seeded in PrmsDbContext with
 * fixed ids.
 */
namespace EzPrms.Models
{
    public class Role
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<Permission> Permissions { get; set; } = new();
    }

    public class Permission
    {
        public Guid Id { get; set; }
        /// <summary>
        /// A plain key with no navigation back to Role.
        /// </summary>
        public Guid RoleId { get; set; }
        public Guid AppServiceId { get; set; }
        public AppService AppService { get; set; }
        public bool View { get; set; }
        public bool Add { get; set; }
        public bool Edit { get; set; }
        public bool Delete { get; set; }
    }

    public class AppService
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
