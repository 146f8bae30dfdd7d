/*
 * Options monitor that caches one OpenIdConnectOptions instance per options name and current
 * tenant. Each instance is created by the options factory the first time a key is seen. It is
 * reused after that for the life of this object.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Options;

namespace obvoVio.ReportingServices.Plugin;

/// <summary>
/// Compute OpenIdConnectOptions once for each tenant
/// </summary>
public class OpenIdConnectOptionsProvider : IOptionsMonitor<OpenIdConnectOptions>
{
    private readonly ConcurrentDictionary<(string Name, string TenantId), Lazy<OpenIdConnectOptions>> _cache;
    private readonly IOptionsFactory<OpenIdConnectOptions> _optionsFactory;
    private readonly TenantProvider _tenantProvider;

    public OpenIdConnectOptionsProvider(IOptionsFactory<OpenIdConnectOptions> optionsFactory, TenantProvider tenantProvider)
    {
        _cache = new ConcurrentDictionary<(string Name, string TenantId), Lazy<OpenIdConnectOptions>>();
        _optionsFactory = optionsFactory;
        _tenantProvider = tenantProvider;
    }

    /// <summary>
    /// Uses the default options name, which is the empty string.
    /// </summary>
    public OpenIdConnectOptions CurrentValue => Get(Options.DefaultName);

    public OpenIdConnectOptions Get(string name)
    {
        if (name == null)
        {
            throw new ArgumentNullException(nameof(name));
        }

        var tenant = _tenantProvider.GetCurrentTenant();

        // Lazy makes sure the factory runs only once per key. Racing GetOrAdd calls may each build
        // a Lazy, but only the stored one is evaluated.
        return _cache.GetOrAdd((name, tenant), (_) => new Lazy<OpenIdConnectOptions>(() => _optionsFactory.Create(name))).Value;
    }

    public IDisposable OnChange(Action<OpenIdConnectOptions, string?> listener)
    {
        return null;
    }
}
