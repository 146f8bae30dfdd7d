/*
 * Derives the tenant name as the first dot-separated label of the request host, so a host with
 * labels a.b.c yields a, and a host with no dots yields the whole host.
 */
using Microsoft.AspNetCore.Http;

namespace obvoVio.ReportingServices.Plugin;

public class TenantProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public TenantProvider(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));
    }

    public string GetCurrentTenant()
    {
        // Without a request there is no host to read.
        if (_httpContextAccessor.HttpContext == null)
        {
            return "";
        }

        return _httpContextAccessor.HttpContext.Request.Host.Host.Split('.')[0];
    }
}
