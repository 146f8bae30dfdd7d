/*
 * Builds the absolute base address of the incoming request from its scheme, host and path base,
 * optionally forcing the scheme to https.
 */
using obvoVio.ReportingServices.Plugin.Abstractions;
using Microsoft.AspNetCore.Http;

namespace obvoVio.ReportingServices.Plugin
{
    public class BaseUriBuilder : IUriBuilder
    {
        readonly IConfiguration _configuration;
        public BaseUriBuilder(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// builds the reporting server module url used for parsing links and paths
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public string BuildHostRequest(HttpRequest request)
        {
            HostString host = request.Host;
            string scheme = request.Scheme;
            PathString pathBase = request.PathBase;

            if (_configuration.GetValue("IsSSLOffloading", false))
            {
                scheme = "https";
            }

            return $"{scheme}://{host}{pathBase}";
        }
    }
}
