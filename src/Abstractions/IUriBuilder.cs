/*
 * Contract for building a host string from an incoming HTTP request.
 */
namespace obvoVio.ReportingServices.Plugin.Abstractions
{
    public interface IUriBuilder
    {
        string BuildHostRequest(HttpRequest request);
    }
}
