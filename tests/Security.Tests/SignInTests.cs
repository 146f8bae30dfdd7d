/*
 * Sign-in through the real Program and the identity provider stand-in: the OpenID Connect browser
 * flow with cookies, and bearer tokens checked against the tenant's keys.
 */
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace obvoVio.ReportingServices.Plugin.Tests;

public class SignInTests
{
    [Fact]
    public async Task SignInWithTheIdentityProviderLandsOnTheUrl()
    {
        var client = Service.Client(await Service.StartAsync());
        using var identityProvider = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        // Not yet signed in, so forward answers with a challenge that redirects to the tenant's
        // authorize endpoint.
        var challenge = await client.GetAsync("/authorize/forward?url=/api/sales");
        var authorize = challenge.Headers.Location!.ToString();
        Assert.StartsWith("http://127.0.0.1:5101/acme/connect/authorize?", authorize);
        Assert.Contains("redirect_uri=https%3A%2F%2Facme.localhost%2Fsignin-oidc", authorize);

        var callback = (await identityProvider.GetAsync(authorize)).Headers.Location!;
        var signedIn = await client.GetAsync(callback.PathAndQuery);
        // After the callback the service sends the browser back to the forward URL it started
        // from, now holding the sign-in cookie.
        Assert.Equal("/authorize/forward?url=/api/sales", signedIn.Headers.Location!.ToString());

        // With the cookie set, forward redirects straight to its target.
        var forwarded = await client.GetAsync("/authorize/forward?url=/api/sales");
        Assert.Equal("/api/sales", forwarded.Headers.Location!.ToString());
        Assert.Contains("href=\"/proxy/sales/ReportServer/Pages/ReportViewer.aspx?/Sales/Detail\"", await client.GetStringAsync("/api/sales"));
    }

    [Fact]
    public async Task BearerTokenIsAcceptedAndOneSignedByAnotherKeyOrForAnotherApiIsRefused()
    {
        var client = Service.Client(await Service.StartAsync());
        // Same issuer and subject as a real token, but signed with a fresh RSA key that the tenant
        // does not publish.
        var forged = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = "http://127.0.0.1:5101/acme",
            Claims = new Dictionary<string, object> { ["sub"] = "1" },
            Expires = DateTime.UtcNow.AddHours(1),
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(RSA.Create(2048)), SecurityAlgorithms.RsaSha256)
        });

        var accepted = new HttpRequestMessage(HttpMethod.Get, "/authorize/forward?url=/api/sales");
        accepted.Headers.Authorization = new("Bearer", await Service.TokenAsync("member"));
        var refused = new HttpRequestMessage(HttpMethod.Get, "/authorize/forward?url=/api/sales");
        refused.Headers.Authorization = new("Bearer", forged);
        var otherApi = new HttpRequestMessage(HttpMethod.Get, "/authorize/forward?url=/api/sales");
        // This token is requested for the scope billing alone, instead of openid profile.
        otherApi.Headers.Authorization = new("Bearer", await Service.TokenAsync("member", "billing"));

        Assert.Equal("/api/sales", (await client.SendAsync(accepted)).Headers.Location!.ToString());
        // A refused token is not an error here: forward falls back to the interactive challenge,
        // just as for a request with no token.
        Assert.StartsWith("http://127.0.0.1:5101/acme/connect/authorize?", (await client.SendAsync(refused)).Headers.Location!.ToString());
        Assert.StartsWith("http://127.0.0.1:5101/acme/connect/authorize?", (await client.SendAsync(otherApi)).Headers.Location!.ToString());
    }

    [Fact]
    public async Task BearerTokenIsRefusedWhenHttpsMetadataIsRequiredOfAnHttpAuthority()
    {
        var client = Service.Client(await Service.StartAsync(("IdentityConfig:RequireHttpsMetadata", "true")));

        var response = await Service.GetAsync(client, "/authorize/forward?url=/api/sales", "member");

        // Location may be null here, so the test asserts only that the user did not land on
        // /api/sales.
        Assert.NotEqual("/api/sales", response.Headers.Location?.ToString());
    }
}
