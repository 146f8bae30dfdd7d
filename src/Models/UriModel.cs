/*
 * Immutable record pairing a report's relative URL and report id with a proxy flag.
 */
namespace obvoVio.ReportingServices.Plugin.Models
{
    public record UriModel(string RelativeUrl, string ReportId, bool IsProxy);
}
