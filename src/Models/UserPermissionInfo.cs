/*
 * Id-and-name pair used for both workspace groups and roles. Report authorization compares only
 * the Id.
 */
namespace obvoVio.ReportingServices.Plugin.Models
{
    public class UserPermissionInfo
    {
        public UserPermissionInfo(int Id, string Name)
        {
            this.Id = Id;
            this.Name = Name;
        }

        public int Id { get; private set; }

        public string Name { get; private set; }
    }
}
