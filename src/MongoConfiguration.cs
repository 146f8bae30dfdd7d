/*
 * Supplies the encrypted MongoDB connection string that MongoRepository decrypts. Below version 3
 * that is the configured string itself. From version 3 the configured string is decrypted to open
 * a central database, whose Organizations collection holds each organization's own connection
 * string by Name. That string is returned as stored.
 */
using obvoVio.ReportingServices.Plugin.Abstractions;
using obvoVio.ReportingServices.Plugin.Configs;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;

namespace obvoVio.ReportingServices.Plugin;

public class MongoConfiguration
{
    private readonly IEncrypter _encrypter;
    private readonly VersionSettings _versionSettings;
    private readonly MongoSettings _mongoSettings;

    public MongoConfiguration(IEncrypter encrypter , IOptions<VersionSettings> versionSettings , IOptions<MongoSettings> mongoSettings)
    {
        _encrypter = encrypter;
        _versionSettings = versionSettings.Value;
        _mongoSettings = mongoSettings.Value;
    }

    public string GetEncryptedConnectionString()
    {
        // From version 3 each tenant has its own connection, so this shared-string path throws.
        if (_versionSettings.Version >= 3)
            throw new Exception(
                "Please use GetOrganizationConnectionAsync to retrive the right connection string");
        return _mongoSettings.EncryptedConnectionString;
    }

    public async Task<string?> GetOrganizationConnectionAsync(string identifier)
    {
        // The configured string is decrypted here only to reach the central database.
        var connectionString = _encrypter.Decrypt(_mongoSettings.EncryptedConnectionString);
        var mongoUrl = new MongoUrl(connectionString);
        var mongoClient = new MongoClient(mongoUrl);
        var mongoDatabase = mongoClient.GetDatabase(mongoUrl.DatabaseName);
        var orgCollection = mongoDatabase.GetCollection<BsonDocument>("Organizations");

        var organization = await orgCollection
            .Find(Builders<BsonDocument>.Filter.Eq("Name" , identifier))
            .Limit(1).FirstOrDefaultAsync();
        // Returns null when no organization has this exact Name, and the repository turns that
        // into an exception.
        if (organization is null)
        {
            return null;
        }

        // Returned without decryption, since the caller decrypts it.
        return organization["ConnectionString"].ToString();

    }
}
