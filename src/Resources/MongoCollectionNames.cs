/*
 * Database collection names for reports, report server configurations, organizations, workspaces
 * and organization users. Changing a value points every caller at a different collection.
 */
namespace obvoVio.ReportingServices.Plugin.Resources
{
    public static class MongoCollectionNames
    {
        public const string REPORTS_COLLECTION_NAME = "Reports";
        public const string REPORT_SERVER_CONFIGURATION_COLLECTION_NAME = "ReportServerConfiguration";
        public const string ORGANIZATION_COLLECTION_NAME = "Organization_Organization";
        public const string WORKSPACE_COLLECTION_NAME = "Workspace_Workspace";
        public const string ORGANIZATION_USERS_COLLECTION_NAME = "Organization_User";
    }
}
