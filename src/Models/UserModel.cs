/*
 * Read-only user snapshot filled once through the constructor. Private setters keep its workspace
 * memberships and organization role ids fixed after construction, so ReportSecurityValidator can
 * cache one instance per user id and reuse it across checks.
 */
namespace obvoVio.ReportingServices.Plugin.Models
{
    public class UserModel
    {
        public UserModel(int Id, string FirstName, string LastName, string Username, bool IsActive, IEnumerable<UserWorkspaceDto> Workspaces, IEnumerable<int> OrganizationRoles)
        {
            this.Id = Id;
            this.FirstName = FirstName;
            this.LastName = LastName;
            this.Username = Username;
            this.IsActive = IsActive;
            this.Workspaces = Workspaces;
            this.OrganizationRoles = OrganizationRoles;
        }

        public int Id { get; private set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public string Username { get; private set; }
        public bool IsActive { get; private set; }
        /// <summary>
        /// ReportSecurityValidator reads this through a null-conditional, so a null list counts as
        /// no workspace membership and denies access.
        /// </summary>
        public IEnumerable<UserWorkspaceDto> Workspaces { get; private set; }
        public IEnumerable<int> OrganizationRoles { get; private set; }

    }
}
