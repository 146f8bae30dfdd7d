/*
 * Resolves a full user, with workspaces and roles, from an access token.
 */
using obvoVio.ReportingServices.Plugin.Models;

namespace obvoVio.ReportingServices.Plugin.Abstractions
{
    public interface IService
    {
        Task<UserModel> GetUserAsync(string accessToken);
    }
}
