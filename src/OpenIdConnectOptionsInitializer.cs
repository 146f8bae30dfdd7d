/*
 * Fills in the named "OpenIdConnect" options from IdentityConfig and the current tenant. When an
 * options factory builds that instance, the tenant read here decides the authority. This pairs
 * with OpenIdConnectOptionsProvider, which caches one built instance per tenant. Redirect URIs are
 * not fixed: event handlers compute them from each request's external host.
 */
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using obvoVio.ReportingServices.Plugin.Abstractions;
using obvoVio.ReportingServices.Plugin.Configs;

namespace obvoVio.ReportingServices.Plugin;

/// <summary>
/// Sets up default options for <see cref="OpenIdConnectOptions"/>.
/// </summary>
public class OpenIdConnectOptionsInitializer : IConfigureNamedOptions<OpenIdConnectOptions>
{
    private readonly IDataProtectionProvider _dataProtectionProvider;
    private readonly IdentityConfig _identityConfig;
    private readonly TenantProvider _tenantProvider;
    private readonly IUriBuilder _urlBuilder;
    private readonly IEncrypter _encrypter;
    /// <summary>
    /// Initializes a new instance of <see cref="OpenIdConnectOptionsInitializer"/>.
    /// </summary>
    /// <param name="dataProtectionProvider">The <see cref="IDataProtectionProvider"/>.</param>
    public OpenIdConnectOptionsInitializer(
        IDataProtectionProvider dataProtectionProvider,
        IOptions<IdentityConfig> identityConfig,
        TenantProvider tenantProvider,
        IUriBuilder uriBuilder,
        IEncrypter encrypter)
    {
        _encrypter = encrypter;
        _dataProtectionProvider = dataProtectionProvider;
        _identityConfig = identityConfig.Value;
        _tenantProvider = tenantProvider;
        _urlBuilder = uriBuilder;
    }

    /// <summary>
    /// Invoked to configure a <see cref="OpenIdConnectOptions"/> instance.
    /// </summary>
    /// <param name="name">The name of the options instance.</param>
    /// <param name="options">The options instance to initialize.</param>
    public void Configure(string name, OpenIdConnectOptions options)
    {
        // Ordinal match on the scheme name; other named instances are left untouched.
        if (!string.Equals(name, "OpenIdConnect", StringComparison.Ordinal))
        {
            return;
        }

        var externalHostTenant = _tenantProvider.GetCurrentTenant();
        // With UseTenant, the tenant is appended as a path segment, e.g. authority "A" and tenant
        // "t1" give "A/t1".
        options.Authority = _identityConfig.UseTenant ? _identityConfig.Authority + "/" + externalHostTenant : _identityConfig.Authority;
        options.ClientId = _identityConfig.ClientId;
        // The configured secret is stored encrypted. An empty value leaves ClientSecret null
        // instead of decrypting an empty string.
        options.ClientSecret = string.IsNullOrEmpty(_identityConfig.ClientSecret) ? null : _encrypter.Decrypt(_identityConfig.ClientSecret);
        options.GetClaimsFromUserInfoEndpoint = true;
        options.RequireHttpsMetadata = _identityConfig.RequireHttpsMetadata;
        options.ResponseType = _identityConfig.ResponseType;
        options.SaveTokens = true;
        // Scopes are added to the options' existing Scope collection, not put in place of it.
        foreach (var scope in _identityConfig.Scopes)
        {
            options.Scope.Add(scope);
        }
        // Replaces any events set earlier on these options, so other handlers must be attached
        // after this runs.
        options.Events = new OpenIdConnectEvents
        {
            OnRedirectToIdentityProvider = context =>
            {
                var externalHost = _urlBuilder.BuildHostRequest(context.Request);
                // Built per request, so the callback matches the host the browser used rather than
                // one fixed in configuration.
                context.ProtocolMessage.RedirectUri = externalHost + "/signin-oidc";
                return Task.CompletedTask;
            },
            OnRedirectToIdentityProviderForSignOut = context =>
            {
                var externalHost = _urlBuilder.BuildHostRequest(context.Request);
                context.ProtocolMessage.PostLogoutRedirectUri = externalHost + "/signout-callback-oidc";
                return Task.CompletedTask;
            }
        };
    }

    /// <summary>
    /// Invoked to configure a <see cref="OpenIdConnectOptions"/> instance.
    /// </summary>
    /// <param name="options">The options instance to initialize.</param>
    public void Configure(OpenIdConnectOptions options) { }
}
