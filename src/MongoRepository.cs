/*
 * Loads report records and report-server settings from the current tenant's database and caches
 * each result under a key. Every public call first gets a connection string. Below version 3 this
 * is the single configured string. From version 3 it is the string stored for the tenant named by
 * the request host, fetched through MongoConfiguration. The string is then decrypted and a client
 * is opened for that call. Cache keys get a tenant prefix from version 3, so tenants sharing one
 * cache never see each other's entries.
 */
using obvoVio.ReportingServices.Plugin.Abstractions;
using obvoVio.ReportingServices.Plugin.Configs;
using obvoVio.ReportingServices.Plugin.Models;
using obvoVio.ReportingServices.Plugin.Resources;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Microsoft.Extensions.Options;
namespace obvoVio.ReportingServices.Plugin;

public class MongoRepository : IRepository
{
    private readonly VersionSettings _versionSettings;
    private readonly MongoConfiguration _mongoConfiguration;
    private readonly ICache _memoryCache;
    private readonly IEncrypter _encrypter;
    private readonly TenantProvider _tenantProvider;

    public MongoRepository(IOptions<VersionSettings> versionSettings , MongoConfiguration mongoConfiguration , ICache memoryCache , IEncrypter encrypter, TenantProvider tenantProvider)
    {
        _versionSettings = versionSettings?.Value ?? throw new ArgumentNullException(nameof(versionSettings));
        _mongoConfiguration = mongoConfiguration;
        _memoryCache = memoryCache;
        _encrypter = encrypter;
        _tenantProvider = tenantProvider;
    }

    public async Task<ReportModel?> GetReportAsync(string reportId)
    {
        // The connection string is resolved before the cache check, so from version 3 even a
        // cached report costs an Organizations lookup and fails if the tenant is unknown.
        var connectionString = await GetConnectionStringAsync();

        var mongoUrl = new MongoUrl(connectionString);
        var mongoClient = new MongoClient(mongoUrl);
        var mongoDatabase = mongoClient.GetDatabase(mongoUrl.DatabaseName);
        var reportCollection = mongoDatabase.GetCollection<BsonDocument>(MongoCollectionNames.REPORTS_COLLECTION_NAME);

        // For report "r1", version 3 and tenant "t", the key is "tenant::t::reports_r1"; below
        // version 3 it is just "reports_r1".
        var key = ScopeKeyToTenant(BuildReportKey(reportId));
        _memoryCache.TryGetValue(key, out ReportModel? result);

        // A null out value counts as a miss, so the bool result of TryGetValue is not needed.
        if (result != null)
        {
            return result;
        }
        var filter = Builders<BsonDocument>.Filter.Eq("PublicId", reportId);
        // ParameterValues and TempFolder are left out of the loaded document.
        var project = Builders<BsonDocument>.Projection.Exclude("ParameterValues").Exclude("TempFolder");
        var document = await reportCollection.Find(filter).Project(project).FirstOrDefaultAsync();
        if (document == null)
        {
            // A missing report is not cached, so every request for it queries again.
            return null;
        }

        // Numeric fields go through ToString and int.Parse, which accepts stored integers or
        // numeric strings; a missing field or non-numeric text throws. A missing or null
        // Permissions array gives null permissions.
        var permissions = document.GetValue("Permissions", BsonNull.Value);
        result = new ReportModel(reportId, document["Name"].ToString(), document["ReportUrl"].ToString(),
            int.Parse(document["WorkspaceId"].ToString()), int.Parse(document["ReportServerId"].ToString()),
            permissions.IsBsonNull ? null : permissions.AsBsonArray.Select(a => a.ToInt32()).ToList());

        // Later calls with the same tenant-scoped key return this model without a query.
        _memoryCache.Set(key, result);
        
        return result;

    }

    private async Task<string> GetConnectionStringAsync()
    {
        var versionNumber = _versionSettings.Version;

        string connectionString;
        // The version setting selects between one shared database and a database per tenant.
        if (versionNumber < 3)
        {
            connectionString = _mongoConfiguration.GetEncryptedConnectionString();
        }
        else
        {
            var organizationName = _tenantProvider.GetCurrentTenant();
            // A null result means no organization has this tenant's name.
            connectionString = await _mongoConfiguration.GetOrganizationConnectionAsync(organizationName) ?? throw new Exception("organization not found");
        }
        
        // Both sources hold the string encrypted, so it is decrypted on both paths.
        return _encrypter.Decrypt(connectionString);
    }

    public async Task<ReportServerConfiguration?> GetReportServerConfigurationAsync(int reportServerId)
    {

        var connectionString =await GetConnectionStringAsync();
        
        var mongoUrl = new MongoUrl(connectionString);
        var mongoClient = new MongoClient(mongoUrl);
        var mongoDatabase = mongoClient.GetDatabase(mongoUrl.DatabaseName);
        var serverCollection = mongoDatabase.GetCollection<BsonDocument>(MongoCollectionNames.REPORT_SERVER_CONFIGURATION_COLLECTION_NAME);
        var orgCollection = mongoDatabase.GetCollection<BsonDocument>(MongoCollectionNames.ORGANIZATION_COLLECTION_NAME);

        var key = ScopeKeyToTenant(BuildReportServerConfigKey(reportServerId));
        // A miss or a cached null both lead to a fresh load.
        if (!_memoryCache.TryGetValue(key, out ReportServerConfiguration? reportServerConfig) || reportServerConfig == null)
        {
            // The organization document is checked first, looking for one whose Plugins array
            // holds an entry with this id.
            var orgServer = await orgCollection
                .FindAsync(
                    Builders<BsonDocument>.Filter.Eq("Plugins._id", reportServerId)
                    , new FindOptions<BsonDocument>()
                    {
                        Limit = 1
                    });
            var organization = await orgServer.FirstOrDefaultAsync();

            if (organization == null)
            {
                // With no such organization, the standalone ReportServerConfiguration collection
                // is searched by _id; if nothing is found, null is returned and nothing is cached.
                var res =  await  serverCollection.AsQueryable().FirstOrDefaultAsync(a => a["_id"].AsInt32 == reportServerId);
                if (res == null)
                {
                    return null;
                }

                 // The stored password is decrypted, and a BSON null Domain becomes null.
                 reportServerConfig = new ReportServerConfiguration(res["_id"].AsInt32, res["ReportServerUrl"].AsString ,
                    res["ReportServerType"].AsInt32, res["OrganizationId"].AsInt32, res["OrganizationName"].AsString,
                    new ReportCredentials(res["Credentials"]["Username"].AsString, _encrypter.Decrypt(res["Credentials"]["Password"].AsString),
                        res["Credentials"]["Domain"].IsBsonNull ? null : res["Credentials"]["Domain"].AsString ));
            }
            else
            {
                // The plugin entry supplies the URL, type and credentials from its Configuration
                // subdocument; the organization id and name come from the enclosing organization.
                var currentPlugin = organization["Plugins"].AsBsonArray.First(a => a["_id"].AsInt32 == reportServerId);
                reportServerConfig = new ReportServerConfiguration(currentPlugin["_id"].AsInt32, currentPlugin["Configuration"]["Url"].AsString ,
                    currentPlugin["Type"].AsInt32, organization["_id"].AsInt32, organization["Name"].AsString,
                    new ReportCredentials(currentPlugin["Configuration"]["Username"].AsString , _encrypter.Decrypt(currentPlugin["Configuration"]["Password"].AsString),
                        currentPlugin["Configuration"]["Domain"].IsBsonNull ? null : currentPlugin["Configuration"]["Domain"].AsString ));
            }

          
            // Both lookup paths cache under the same key, so the next call skips the source
            // choice.
            _memoryCache.Set(key, reportServerConfig);
        }

      

        return reportServerConfig;
    }








    private string ScopeKeyToTenant(string key)
    {
        // Below version 3 there is only one database, so keys stay unscoped.
        if (_versionSettings.Version < 3)
        {
            return key;
        }

        return $"tenant::{_tenantProvider.GetCurrentTenant()}::{key}";
    }

    private static string BuildReportKey(string reportId)
    {
        return "reports_" + reportId;
    }

    /// <summary>
    /// For id 7 the key is "reportserverconfig__7".
    /// </summary>
    private static string BuildReportServerConfigKey(int reportServerId)
    {
        return $"reportserverconfig__{reportServerId}";
    }

}
