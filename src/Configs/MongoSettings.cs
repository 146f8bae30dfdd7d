/*
 * Holds the database connection string in encrypted form. It defaults to empty.
 */
namespace obvoVio.ReportingServices.Plugin.Configs
{
    public class MongoSettings
    {
        public string EncryptedConnectionString { get; set; } = "";
    }
}
