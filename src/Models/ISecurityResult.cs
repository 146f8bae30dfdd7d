/*
 * Read-only outcome of a security check: permission flag, message, report URL and server
 * configuration.
 */
namespace obvoVio.ReportingServices.Plugin.Models
{
    public interface ISecurityResult
    {
        bool HasPermissions { get; }
        string Message { get; }
        string ReportRelativeUrl { get; }
        ReportServerConfiguration RSConfiguration { get; }
    }
}
