/*
 * Decides whether a user may open an embedded report by running checks in a fixed order:
 * organization match, workspace membership, workspace admin role, and finally overlap between the
 * user's group ids and the report's permitted ids. User details come from IService by access token
 * and are cached per user id, so later checks for the same user skip the service call. Each denial
 * returns Result.Unauthorized with a message, and any pass returns Result.Success.
 */
using obvoVio.ReportingServices.Plugin.Models;

namespace obvoVio.ReportingServices.Plugin.Abstractions
{
    public class ReportSecurityValidator : IReportSecurityValidator
    {
        private readonly IService _service;
        private readonly ICache _cache;

        public ReportSecurityValidator(IService service, ICache cache)
        {
            _service = service;
            _cache = cache;
        }

        public async Task<Result> RunAsync(int userId, int userOrganizationId, ReportModel report, ReportServerConfiguration reportServerConfig, string accessToken)
        {
            // The cheapest check runs first, so a user from another organization is rejected
            // before any cache access or service call.
            if (userOrganizationId != reportServerConfig.OrganizationId)
            {
                return Result.Unauthorized("You don't have the permissions to see the report");
            }

            var user = await GetUserAsync(accessToken, userId);
            // Only membership in the report's own workspace counts. For example, memberships in
            // workspaces 4 and 7 deny a report in workspace 9.
            var workspaceUser = user.Workspaces?.FirstOrDefault(a => a.WorkspaceId == report.WorkspaceId);
            if (workspaceUser == null)
            {
                return Result.Unauthorized("You don't have the permissions to see the report");
            }

            // The admin check short-circuits the group check, so an admin passes even when the
            // report has no Permissions.
            if (IsWorkspaceAdmin(workspaceUser))
            {
                return Result.Success();
            }

            // Access needs at least one shared id. For example, groups {2,5} with Permissions
            // {5,8} pass, while a null list on either side denies.
            if (report.Permissions == null ||
                workspaceUser.Groups == null ||
                !workspaceUser.Groups.Select(a => a.Id).Intersect(report.Permissions).Any())
            {
                //User doesn't have the correct permission
                return Result.Unauthorized("You don't have the right group permissions to see the report");
            }

            return Result.Success();
        }

        // Users that can administer the workspace can always show the report
        private bool IsWorkspaceAdmin(UserWorkspaceDto workspaceUser)
        {
            // Matches on role Id only and ignores the role Name.
            return workspaceUser.Roles.FirstOrDefault(a => a.Id == 1) != null;
        }

        private async Task<UserModel> GetUserAsync(string accessToken, int userId)
        {
            var key = BuildUserKey(userId);
            // A cached null counts as a miss and triggers a fresh service call. The cache entry is
            // keyed by userId, but its content is whatever user the accessToken resolves to.
            if (!_cache.TryGetValue(key, out UserModel user) || user == null)
            {
                user = await _service.GetUserAsync(accessToken);
                _cache.Set(key, user);
            }
            return user;
        }

        private static string BuildUserKey(int userId)
        {
            // For example, userId 42 gives the key "uid_42".
            return $"uid_{userId}";
        }
    }
}
