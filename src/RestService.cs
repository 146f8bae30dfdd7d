/*
 * Fetches the signed-in user's profile from the identity server's user-info endpoint. It calls the
 * endpoint with the caller's bearer token and deserializes the JSON into UserModel. The endpoint
 * address comes from configuration, with the current request's host substituted in.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using obvoVio.ReportingServices.Plugin.Abstractions;
using obvoVio.ReportingServices.Plugin.Configs;
using obvoVio.ReportingServices.Plugin.Models;

namespace obvoVio.ReportingServices.Plugin;

/// <summary>
/// Rest Service
/// </summary>
public class RestService : IService
{
    private readonly IdentityConfig _identityConfig;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private JsonSerializerOptions _serializerOptions;

    /// <summary>
    /// Initializes a new instance of <see cref="RestService"/>.
    /// </summary>
    public RestService(IOptions<IdentityConfig> identityConfig, IHttpContextAccessor httpContextAccessor)
    {
        _identityConfig = identityConfig.Value ?? throw new ArgumentNullException(nameof(identityConfig));
        // Web defaults make property matching case-insensitive and camelCase.
        _serializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task<UserModel> GetUserAsync(string accessToken)
    {
        // Requires a current HttpContext; the host is taken without the port.
        var host = _httpContextAccessor.HttpContext.Request.Host.Host;
        var url = _identityConfig.UserInfo.Replace("{0}", host);

        using HttpClient httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // GetStringAsync throws HttpRequestException for a non-success status, so failures
        // propagate to the caller.
        string responseString = await httpClient.GetStringAsync(url);
        return JsonSerializer.Deserialize<UserModel>(responseString, _serializerOptions);
    }
}
