/*
 * Sets JWT bearer validation for the current tenant: for the bearer scheme it builds the tenant's
 * issuer URL from the authority, downloads that issuer's OpenID Connect discovery document, and
 * takes issuer and signing keys from it. The tenant is read from TenantProvider when options are
 * created, so the result belongs to whichever request triggers creation; JwtBearerOptionsProvider
 * then keeps it per scheme name and tenant.
 */
using obvoVio.ReportingServices.Plugin.Configs;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace obvoVio.ReportingServices.Plugin
{

    public class JwtBearerMultiTenantOptions : IConfigureNamedOptions<JwtBearerOptions>
    {
        readonly IdentityConfig _identityOptions;
        readonly TenantProvider _tenantResolver;
        public JwtBearerMultiTenantOptions(IOptions<IdentityConfig> identityOptions, TenantProvider tenantResolver)
        {
            _identityOptions = identityOptions.Value;
            _tenantResolver = tenantResolver;
        }

        public void Configure(string? name, JwtBearerOptions options)
        {
            // Only the bearer scheme's named options are changed; any other name leaves them as
            // they are.
            if (!string.Equals(name, JwtBearerDefaults.AuthenticationScheme, StringComparison.Ordinal))
                return;

            var tenant = _tenantResolver.GetCurrentTenant();
            var url = $"{_identityOptions.Authority}/{tenant}";

            var validIssuers = new List<string> { url };

            var configurationRetriever = new OpenIdConnectConfigurationRetriever();
            var documentRetriever = new HttpDocumentRetriever { RequireHttps = _identityOptions.RequireHttpsMetadata };
            var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(validIssuers.Last() + "/.well-known/openid-configuration", configurationRetriever, documentRetriever);
            // Configure is synchronous, so the discovery fetch is waited on here and blocks the
            // calling thread.
            var configuration = configurationManager.GetConfigurationAsync().Result;

            // The issuer reported by discovery is accepted too when it differs from the built URL,
            // for instance by a trailing slash.
            if (!string.IsNullOrEmpty(configuration.Issuer) && !validIssuers.Contains(configuration.Issuer))
                validIssuers.Add(configuration.Issuer);

            options.RequireHttpsMetadata = _identityOptions.RequireHttpsMetadata;
            // Tokens must be signed by a discovery key, name a listed issuer and have one of the
            // configured Scopes as audience; a token without expiry is accepted, but a present
            // expiry is checked.
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateAudience = true,
                ValidAudiences = _identityOptions.Scopes,
                ValidateIssuer = true,
                ValidIssuers = validIssuers,
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = configuration.SigningKeys,
                RequireExpirationTime = false,
                ValidateLifetime = true,
                RequireSignedTokens = true,
            };
        }

        /// <summary>
        /// Unnamed configuration does nothing; all work happens in the named overload.
        /// </summary>
        public void Configure(JwtBearerOptions options)
        {
         
        }

    }
}
