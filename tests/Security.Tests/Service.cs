/*
 * Starts the stand-ins once for the test run, and the service through its own Program with the
 * Development settings, pointed at the stand-ins. Clients speak to it as https://acme.localhost,
 * tenant acme.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using obvoVio.ReportingServices.Plugin.Stubs;

namespace obvoVio.ReportingServices.Plugin.Tests;

internal static class Service
{
    private static readonly Lazy<Task> StandInsStarted = new(() => StandIns.StartAsync(Array.Empty<string>()));

    // The tenant acme's own database, for the single-database layout below version 3.
    public const string AcmeConnectionString = "38gvnSceqNZ2kT7PNodRVgpBJ4xiOyzkwCr47nQoYRU=";

    public static async Task<WebApplicationFactory<Program>> StartAsync(params (string Key, string Value)[] settings)
    {
        await StandInsStarted.Value;
        return new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseSetting("EncryptionConfig:PemPath", Path.Combine(AppContext.BaseDirectory, "dev-key.pem"));
            foreach (var (key, value) in settings)
            {
                builder.UseSetting(key, value);
            }
        });
    }

    public static HttpClient Client(WebApplicationFactory<Program> factory)
    {
        return factory.CreateClient(new WebApplicationFactoryClientOptions
        {
            BaseAddress = new Uri("https://acme.localhost"),
            AllowAutoRedirect = false
        });
    }

    // A bearer token from the identity provider's password grant, for the configured scopes.
    public static async Task<string> TokenAsync(string username, string scope = "openid profile")
    {
        using var http = new HttpClient();
        var response = await http.PostAsync("http://127.0.0.1:5101/acme/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["username"] = username,
            ["password"] = username,
            ["scope"] = scope
        }));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;
    }

    public static async Task<HttpResponseMessage> GetAsync(HttpClient client, string url, string? username)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (username != null)
        {
            request.Headers.Authorization = new("Bearer", await TokenAsync(username));
        }
        return await client.SendAsync(request);
    }
}
