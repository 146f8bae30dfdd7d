/*
 * One user's membership in one workspace: the workspace id, name and enabled flag, plus the groups
 * and roles the user holds there.
 */
namespace obvoVio.ReportingServices.Plugin.Models
{
    public class UserWorkspaceDto
    {
        public UserWorkspaceDto(int WorkspaceId, string Name, bool IsEnabled, IEnumerable<UserPermissionInfo>? Groups, IEnumerable<UserPermissionInfo> Roles)
        {
            this.WorkspaceId = WorkspaceId;
            this.Name = Name;
            this.IsEnabled = IsEnabled;
            this.Groups = Groups;
            this.Roles = Roles;
        }

        public int WorkspaceId { get; private set; }

        public string Name { get; private set; }

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Nullable. A null value denies group-based access, though a workspace admin role still
        /// grants access.
        /// </summary>
        public IEnumerable<UserPermissionInfo>? Groups { get; private set; }

        /// <summary>
        /// ReportSecurityValidator treats a role with Id 1 as workspace administrator.
        /// </summary>
        public IEnumerable<UserPermissionInfo> Roles { get; private set; }
    }
}
