/*
 * The rules of ReportSecurityValidator: organization, workspace membership, admin role, shared
 * group, and the user cached per user id.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using obvoVio.ReportingServices.Plugin.Abstractions;
using obvoVio.ReportingServices.Plugin.Configs;
using obvoVio.ReportingServices.Plugin.Models;

namespace obvoVio.ReportingServices.Plugin.Tests;

/// <summary>
/// Runs ReportSecurityValidator directly, without the web host, against a CountingService that
/// returns whichever user the test set and counts its calls, and a real in-memory cache. The
/// helpers build a report in workspace 10 on server 100 with the given permission groups, and a
/// user with one workspace membership carrying the given groups and roles; the server configuration
/// belongs to organization 1. Each test goes through RunAsync and reads the Result or the call
/// count. Because xUnit makes a new class instance for each test, each test gets its own cache and
/// counter.
/// </summary>
public class ReportSecurityValidatorTests
{
    internal const string NoPermission = "You don't have the permissions to see the report";
    internal const string NoGroup = "You don't have the right group permissions to see the report";

    /// <summary>
    /// Hands the validator the user set last, while Calls shows how often the validator went past
    /// its cache to the service.
    /// </summary>
    private class CountingService : IService
    {
        public UserModel? User { get; set; }
        public int Calls { get; private set; }

        public Task<UserModel> GetUserAsync(string accessToken)
        {
            Calls++;
            return Task.FromResult(User!);
        }
    }

    private readonly CountingService _service = new();
    private readonly ReportSecurityValidator _validator;
    /// <summary>
    /// Server 100 of type 1 in organization 1, named acme; the credentials play no part in these
    /// rules.
    /// </summary>
    private readonly ReportServerConfiguration _server = new(100, "http://127.0.0.1:5102/", 1, 1, "acme", new ReportCredentials("u", "p", null!));

    public ReportSecurityValidatorTests()
    {
        var cache = new InMemoryCache(new MemoryCache(new MemoryCacheOptions()), Options.Create(new CacheSettings()));
        _validator = new ReportSecurityValidator(_service, cache);
    }

    /// <summary>
    /// Report(null) passes a null array, so the report's permissions are null rather than empty.
    /// </summary>
    private static ReportModel Report(params int[]? permissions)
    {
        return new ReportModel("sales", "Sales", "ReportServer/Pages/ReportViewer.aspx", 10, 100, permissions!);
    }

    /// <summary>
    /// Null groups give a membership whose groups are null; in these tests role 1 passes with no
    /// groups at all, while role 2 needs a shared group.
    /// </summary>
    private static UserModel User(int workspaceId, int[]? groups, params int[] roles)
    {
        var workspace = new UserWorkspaceDto(workspaceId, "Sales", true,
            groups?.Select(g => new UserPermissionInfo(g, "")), roles.Select(r => new UserPermissionInfo(r, "")));
        return new UserModel(1, "Mia", "Member", "member", true, new[] { workspace }, Array.Empty<int>());
    }

    /// <summary>
    /// The user id is 1 on every call, so all calls within a test share one cache entry.
    /// </summary>
    private async Task<Result> RunAsync(UserModel user, ReportModel report, int organizationId = 1)
    {
        _service.User = user;
        return await _validator.RunAsync(1, organizationId, report, _server, "token");
    }

    [Fact]
    public async Task AnotherOrganizationIsRefusedBeforeTheUserIsLoaded()
    {
        // The server belongs to organization 1 while the request names 2, and no call reaches the
        // service, so the check comes before the user is loaded.
        var result = await RunAsync(User(10, new[] { 20 }, 1), Report(20), organizationId: 2);

        Assert.False(result.IsSuccess);
        Assert.Equal(NoPermission, result.Error);
        Assert.Equal(0, _service.Calls);
    }

    [Fact]
    public async Task NoMembershipOfTheReportsWorkspaceIsRefused()
    {
        // The user's only membership is workspace 11, while the report lies in workspace 10.
        var result = await RunAsync(User(11, new[] { 20 }, 1), Report(20));

        Assert.Equal(NoPermission, result.Error);
    }

    [Fact]
    public async Task WorkspaceAdminPassesWithoutPermissions()
    {
        // Role 1 passes with null groups and null permissions, so the admin check has to come
        // before any group comparison.
        Assert.True((await RunAsync(User(10, null, 1), Report(null))).IsSuccess);
    }

    [Fact]
    public async Task OneSharedGroupPasses()
    {
        // Groups {2, 5} and permissions {5, 8} share only 5, and that one group is enough for role
        // 2.
        Assert.True((await RunAsync(User(10, new[] { 2, 5 }, 2), Report(5, 8))).IsSuccess);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    [InlineData(false, false)]
    public async Task NullGroupsNullPermissionsOrNoSharedGroupAreRefused(bool nullGroups, bool nullPermissions)
    {
        // The cases are null groups against {8}, groups {2} against null permissions, and {2}
        // against {8}, which share nothing; each gives the group message, not the membership one.
        var user = User(10, nullGroups ? null : new[] { 2 }, 2);
        var report = nullPermissions ? Report(null) : Report(8);

        var result = await RunAsync(user, report);

        Assert.False(result.IsSuccess);
        Assert.Equal(NoGroup, result.Error);
    }

    [Fact]
    public async Task TheUserIsCachedPerUserId()
    {
        // The second call finds user 1 in the cache, so Calls stays at 1.
        await RunAsync(User(10, new[] { 5 }, 2), Report(5));
        await RunAsync(User(10, new[] { 5 }, 2), Report(5));

        Assert.Equal(1, _service.Calls);
    }
}
