/*
 * Data access that looks up reports by string id and report server configurations by integer id.
 */
using obvoVio.ReportingServices.Plugin.Models;

namespace obvoVio.ReportingServices.Plugin.Abstractions
{
    public interface IRepository
    {
        Task<ReportModel> GetReportAsync(string reportId);

        Task<ReportServerConfiguration> GetReportServerConfigurationAsync(int reportServerId);
    }
}
