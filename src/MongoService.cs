/*
 * Resolves the calling user from the session claims of the current request and returns that user
 * with their workspace memberships. Both the user and the workspace documents are read from the
 * one database named in the configured connection string, which is decrypted once when the service
 * is built. GetUserAsync needs integer userid and organizationid claims. It passes both to
 * GetUserWorkspaces, which picks out this user's own entry in each matching workspace to read its
 * groups and roles.
 */
using obvoVio.ReportingServices.Plugin.Abstractions;
using obvoVio.ReportingServices.Plugin.Configs;
using obvoVio.ReportingServices.Plugin.Models;
using obvoVio.ReportingServices.Plugin.Resources;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;


namespace obvoVio.ReportingServices.Plugin;

public class MongoService : IService
{
    private readonly IMongoCollection<BsonDocument> _users;
    private readonly IMongoCollection<BsonDocument> _workspaces;

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ClaimsResolver _claimsResolver;

    public MongoService(IOptions<MongoSettings> mongoSettings, IEncrypter encrypter , IHttpContextAccessor httpContextAccessor, ClaimsResolver claimsResolver)
    {
        // Missing options or a null connection string stop construction with
        // ArgumentNullException, so the collections below are always set once an instance exists.
        var rawMongoUrl = (mongoSettings?.Value?.EncryptedConnectionString) ?? throw new ArgumentNullException(nameof(mongoSettings));
        var connectionString = encrypter.Decrypt(rawMongoUrl);
        var mongoUrl = new MongoUrl(connectionString);
        var mongoClient = new MongoClient(mongoUrl);
        var mongoDatabase = mongoClient.GetDatabase(mongoUrl.DatabaseName);
        _workspaces = mongoDatabase.GetCollection<BsonDocument>(MongoCollectionNames.WORKSPACE_COLLECTION_NAME);
        _users = mongoDatabase.GetCollection<BsonDocument>(MongoCollectionNames.ORGANIZATION_USERS_COLLECTION_NAME);

        _httpContextAccessor = httpContextAccessor;
        _claimsResolver = claimsResolver;
    }

    public async Task<UserModel> GetUserAsync(string accessToken)
    {
        // The claims resolver needs the live HttpContext, so a call outside a request fails here
        // before any database access.
        var context = _httpContextAccessor.HttpContext ?? throw new Exception("the service could be used only in request context");
        var claims = await _claimsResolver.GetSessionUserInfo(context, accessToken);
        // Claim values go through ToString and int.TryParse, so a missing claim and a non-integer
        // claim both end in the same exception.
        if (!claims.TryGetValue("userid", out var userIdRaw) || !int.TryParse(userIdRaw.ToString(), out var userId))
        {
            throw new Exception("sub claims not exists in user identity");
        }

        if (!claims.TryGetValue("organizationid", out var organizationIdRaw) || !int.TryParse(organizationIdRaw.ToString(), out var organizationId))
        {
            throw new Exception("oranizationid claims not exists in user identity");
        }

        // Workspaces are loaded before the user document, and both queries are limited to the same
        // organization.
        var workspaces = await GetUserWorkspaces(userId , organizationId);

     

        var userFilter = Builders<BsonDocument>.Filter.And(
            Builders<BsonDocument>.Filter.Eq("OrganizationId", organizationId),
            Builders<BsonDocument>.Filter.Eq("_id", userId)
            );

        // FirstAsync throws when no user with this id exists in the organization, so an unknown
        // user ends in an exception and never in a null model.
        var user = await _users.Find(userFilter).Limit(1).FirstAsync();
        // AsString and AsBoolean throw if a stored field has another BSON type; the last
        // constructor argument is always null here.
        return new UserModel(userId, user["FirstName"].AsString, user["LastName"].AsString, user["Username"].AsString,
            user["IsActive"].AsBoolean, workspaces, null);
    }

    private async Task<List<UserWorkspaceDto>> GetUserWorkspaces(int userId , int organizationId)
    {
        // "Users._id" matches a workspace when any element of its Users array has this id.
        var filter = Builders<BsonDocument>.Filter.And(
            Builders<BsonDocument>.Filter.Eq("OrganizationId", organizationId),
            Builders<BsonDocument>.Filter.Eq("Users._id", userId)
            );

        var data = await _workspaces.Find(filter).ToListAsync();
        var result = new List<UserWorkspaceDto>();
        foreach (var w in data) {

             // The query matched on this user's entry, so First finds it and reads that user's own
             // Groups and Roles.
             var currentUser = w["Users"].AsBsonArray.First(a => a["_id"].AsInt32 == userId);
             // A BSON null Groups gives an empty list; otherwise each stored integer id becomes a
             // UserPermissionInfo with an empty name.
             var groups = currentUser["Groups"].IsBsonNull ? new List<UserPermissionInfo>() : currentUser["Groups"].AsBsonArray.Select(a => new UserPermissionInfo(a.AsInt32, "")) ;
             var  roles = currentUser["Roles"].IsBsonNull ? new List<UserPermissionInfo>() : currentUser["Roles"].AsBsonArray.Select(a => new UserPermissionInfo(a.AsInt32, "")) ;
            result.Add(new UserWorkspaceDto(w["_id"].AsInt32, w["Name"].AsString, w["IsActive"].AsBoolean, groups , roles));

        }
        
        return result;
    }
}
