/*
 * Fetches the signed-in user's claims from the identity provider's userinfo endpoint using the
 * request's access token, and keeps the raw JSON in the session under a key the caller supplies.
 * GetSessionUserInfo looks in the session first and calls GetJsonClaims only on a miss, so session
 * middleware must be active for the request.
 */
using obvoVio.ReportingServices.Plugin.Configs;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;
using System.Text.Json;

namespace obvoVio.ReportingServices.Plugin
{
    public class ClaimsResolver
    {
        private readonly IdentityConfig _identityConfig;
        private readonly TenantProvider _tenantProvider;

        public ClaimsResolver(IOptions<IdentityConfig> identityConfig, TenantProvider tenantProvider)
        {
            _identityConfig = identityConfig.Value;
            _tenantProvider = tenantProvider;
        }

        async Task<string?> GetJsonClaims(HttpContext context)
        {
            using (var httpClient = new HttpClient())
            {
                var accessToken = await context.GetTokenAsync("access_token");
                var url = $"{_identityConfig.Authority}{(_identityConfig.UseTenant ? $"/{ _tenantProvider.GetCurrentTenant()}/" : "/")}connect/userinfo";

                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                HttpResponseMessage response = await httpClient.GetAsync(
                    url);

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
                string error = await response.Content.ReadAsStringAsync();
                // Any non-success status becomes an exception whose message is the response body.
                throw new Exception(error);
            }
        }

        public async Task<Dictionary<string, object>> GetSessionUserInfo(HttpContext context, string accessToken)
        {
            var jsonResult = context.Session.GetString(accessToken);

            // An empty stored string counts as a miss like a missing entry, so the claims are
            // fetched again and overwrite it.
            if (string.IsNullOrEmpty(jsonResult))
            {
                jsonResult = await GetJsonClaims(context);
                context.Session.SetString(accessToken, jsonResult);
            }

            return JsonSerializer.Deserialize<Dictionary<string, object>>(jsonResult);
        }
    }
}
