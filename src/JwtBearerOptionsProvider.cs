/*
 * Serves JWT bearer options per scheme name and current tenant, creating each combination once
 * through the options factory and keeping it for the provider's lifetime.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace obvoVio.ReportingServices.Plugin
{
    public class JwtBearerOptionsProvider : IOptionsMonitor<JwtBearerOptions>
    {
        /// <summary>
        /// Lazy ensures the factory runs once per key even when concurrent GetOrAdd calls build two
        /// wrappers, since only the stored one is evaluated.
        /// </summary>
        private readonly ConcurrentDictionary<(string, string), Lazy<JwtBearerOptions>> _cache;
        private readonly IOptionsFactory<JwtBearerOptions> _optionsFactory;
        private readonly TenantProvider _tenantResolver;

        public JwtBearerOptionsProvider(IOptionsFactory<JwtBearerOptions> optionsFactory, TenantProvider tenantProvider)
        {
            _cache = new ConcurrentDictionary<(string, string), Lazy<JwtBearerOptions>>();
            _optionsFactory = optionsFactory;
            _tenantResolver = tenantProvider;
        }

        /// <summary>
        /// CurrentValue resolves the unnamed options for the current tenant.
        /// </summary>
        public JwtBearerOptions CurrentValue => Get(Microsoft.Extensions.Options.Options.DefaultName);

        public JwtBearerOptions Get(string name)
        {
            var tenant = _tenantResolver.GetCurrentTenant(); // Ensure tenant is resolved from current request/session
            return _cache.GetOrAdd((name, tenant), _ => new Lazy<JwtBearerOptions>(() => _optionsFactory.Create(name))).Value;
        }

        public IDisposable OnChange(Action<JwtBearerOptions, string> listener)
        {
            return null;
        }
    }
}
