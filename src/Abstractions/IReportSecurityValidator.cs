/*
 * Contract that decides whether a user in a given organization may view a report on a report
 * server, using their access token.
 */
using obvoVio.ReportingServices.Plugin.Models;

namespace obvoVio.ReportingServices.Plugin.Abstractions
{
    public interface IReportSecurityValidator
    {
        Task<Result> RunAsync(int userId, int organizationId, ReportModel reportModel, ReportServerConfiguration reportServer, string accessToken);
    }
}
