/*
 * Middleware that proxies report requests to the report server a report belongs to. Invoke turns
 * paths under /api or /proxy into a report id, loads the report and server configuration, and
 * redirects anonymous users to sign in. It then checks access through the security validator and
 * forwards the request with cached NTLM credentials. Response headers are copied back, and 302
 * locations are rewritten to point to the proxy. Text and partial-page responses have report
 * server paths rewritten so that later browser requests come back through /proxy/{reportId}. Other
 * paths go to the next middleware.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using obvoVio.ReportingServices.Plugin.Abstractions;
using obvoVio.ReportingServices.Plugin.Models;

namespace obvoVio.ReportingServices.Plugin;

public partial class ReverseProxyMiddleware
{
    private readonly RequestDelegate _nextMiddleware;
    private readonly IReportSecurityValidator _reportSecurityValidator;
    private readonly ICache _cache;
    private readonly IRepository _repository;
    private readonly IUriBuilder _uriBuilder;
    private readonly ILogger<ReverseProxyMiddleware> _logger;
    private readonly ClaimsResolver _claimsResolver;

    /// <summary>
    /// Response media types whose bodies are read as text and rewritten. The match is exact and
    /// case-sensitive.
    /// </summary>
    private static readonly List<string> _contentsToCheck = new(4)
    {
        "text/plain", "text/javascript", "text/html", "application/javascript"
    };

    /// <summary>
    /// Type tokens in a pipe-delimited update-panel response whose entries carry content that may
    /// need rewriting.
    /// </summary>
    private static readonly HashSet<string> _panelTypes = new HashSet<string>()
    {
        "updatePanel", "hiddenField",
        "asyncPostBackControlIDs", "postBackControlIDs", "updatePanelIDs",
        "childUpdatePanelIDs", "panelsToRefreshIDs", "asyncPostBackTimeout",
        "formAction", "pageTitle", "scriptBlock", "scriptStartupBlock"
    };

    public ReverseProxyMiddleware(RequestDelegate nextMiddleware,
        IReportSecurityValidator securityValidator,
        ICache cache, IRepository repository, IUriBuilder uriBuilder, ILogger<ReverseProxyMiddleware> logger, ClaimsResolver claimsResolver)
    {
        _nextMiddleware = nextMiddleware;
        _reportSecurityValidator = securityValidator;
        _cache = cache;
        _repository = repository;
        _uriBuilder = uriBuilder;
        _logger = logger;
        _claimsResolver = claimsResolver;
    }

    public async Task Invoke(HttpContext context)
    {
        // Null means the path is not a report route, so the request passes through unchanged.
        var targetUri = BuildTargetUri(context.Request);
        if (targetUri != null)
        {
            var userPrincipal = context.User;


            ReportModel report;
            ReportServerConfiguration reportServerConfig;
            // Report lookup happens before the authentication check, so an unknown report gets 400
            // even for an anonymous user.
            try
            {
                report = await GetReport(targetUri.ReportId);
                reportServerConfig = await GetReportServerConfiguration(report.ReportServerId);
            }
            catch
            {
                await WriteErrorAsync("Report not found", HttpStatusCode.BadRequest, context);
                return;
            }

            if (userPrincipal.Identity?.IsAuthenticated != true)
            {
                // The full external URL is sent to the sign-in flow so the user can be returned to
                // this request afterwards.
                var encodedUrl = GetEncodedRequestUrl(context.Request);
                var redirectUrl = $"{context.Request.PathBase}/authorize/forward?url={encodedUrl}";
                context.Response.Redirect(redirectUrl);
                return;
            }

            var accessToken = await context.GetTokenAsync("access_token");
            var claims = await _claimsResolver.GetSessionUserInfo(context, accessToken);

            // Both ids must be present and parse as integers. Otherwise an exception propagates
            // out of the middleware.
            if (!claims.TryGetValue("userid", out var userIdObj) || !int.TryParse(userIdObj.ToString(), out var userId))
                throw new Exception("sub claims not exists in user identity");

            if (!claims.TryGetValue("organizationid", out var organizationIdObj) || !int.TryParse(organizationIdObj.ToString(), out var organizationId))
                throw new Exception("oranizationid claims not exists in user identity");

            var securityResult = await
                _reportSecurityValidator.RunAsync(userId, organizationId, report, reportServerConfig, accessToken);

            if (!securityResult.IsSuccess)
            {
                await WriteErrorAsync(securityResult.Error ?? "Generic Error", HttpStatusCode.InternalServerError,
                    context);
                return;
            }

            var httpClient = GetHttpClient(reportServerConfig);

            // /api routes always use the report's stored path, while /proxy routes use the path
            // after the report id.
            var path = targetUri.IsProxy ? targetUri.RelativeUrl : report.RelativePath;
            var serverUri = new Uri(reportServerConfig.ReportServerUrl);
            var uri = new Uri(serverUri, path);
            // A path that is an absolute address would replace the report server.
            if (Uri.Compare(uri, serverUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            {
                await WriteErrorAsync("Invalid report server path", HttpStatusCode.BadRequest, context);
                return;
            }

            // By this point the target has the same scheme and server as the configured report
            // server.
            var requestMessage = await CreateTargetMessage(context, uri);
            // ResponseHeadersRead lets the body be streamed or read later, without buffering it
            // inside SendAsync.
            using var responseMessage =
                await httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead,
                    context.RequestAborted);
            // Status and headers are set before the body is written, because they can't be changed
            // once the response has started.
            context.Response.StatusCode = (int)responseMessage.StatusCode;
            CopyFromTargetResponseHeaders(context, responseMessage, targetUri.ReportId);
            await ProcessResponseContent(context, responseMessage, targetUri.ReportId);
        }
        else
        {
            await _nextMiddleware.Invoke(context);
        }
    }

    /// <summary>
    /// Builds the URL the sign-in redirect returns to. PathBase is cut off the path so that only
    /// the external host and the app-relative path remain. E.g. PathBase "/app" and
    /// "/app/proxy/7/x?a=1" give "/proxy/7/x?a=1", which is then URL-encoded in full and appended
    /// to the host.
    /// </summary>
    private string GetEncodedRequestUrl(HttpRequest request)
    {
        var externalHost = _uriBuilder.BuildHostRequest(request);
        var pathAndQuery = request.GetEncodedPathAndQuery();

        if (request.PathBase.HasValue)
        {
            pathAndQuery = pathAndQuery.Substring(request.PathBase.Value.Length);
        }

        return externalHost + HttpUtility.UrlEncode(pathAndQuery, Encoding.UTF8);
    }

    private async Task<ReportServerConfiguration> GetReportServerConfiguration(int reportServerId)
    {
        var reportServerConfig = await _repository.GetReportServerConfigurationAsync(reportServerId);
        return reportServerConfig ?? throw new Exception("Report Server instance doesn't exists for the report");
    }

    private async Task<ReportModel> GetReport(string reportId)
    {
        var report = await _repository.GetReportAsync(reportId);
        return report ?? throw new Exception("Report doesn't exists");
    }

    private static async Task WriteErrorAsync(string message, HttpStatusCode httpStatusCode, HttpContext context)
    {
        // Drops any Content-Length already set, so it can't disagree with the message written.
        context.Response.Headers.Remove("Content-Length");
        context.Response.StatusCode = (int)httpStatusCode;
        await context.Response.WriteAsync(message);
    }

    /// <summary>
    /// Returns one HttpClient per report server, cached under "rsconfig_{Id}", e.g. "rsconfig_5".
    /// While a cached client is returned, later changes to that server's stored credentials are not
    /// applied.
    /// </summary>
    private HttpClient GetHttpClient(ReportServerConfiguration reportServerConfig)
    {
        var cacheKey = BuildReportServerConfigurationKey(reportServerConfig.Id.ToString());

        // Cache knows the type (HttpClient).
        if (!_cache.TryGetValue(cacheKey, out HttpClient cachedClient) || cachedClient == null)
        {
            // The NTLM credential applies only to requests under the report server URL.
            var credentialCache = new CredentialCache()
            {
                {
                    new Uri(reportServerConfig.ReportServerUrl),
                    "NTLM",
                    new NetworkCredential(reportServerConfig.Credentials.Username,
                        reportServerConfig.Credentials.Password,
                        reportServerConfig.Credentials.Domain)
                }
            };

            // PreAuthenticate lets the handler send credentials on later requests without waiting
            // for a challenge each time.
            var handler = new HttpClientHandler()
                { Credentials = credentialCache, PreAuthenticate = true };
            cachedClient = new HttpClient(handler)
            {
                Timeout = new TimeSpan(0, 0, 30)
            };

            _cache.Set(cacheKey, cachedClient);
        }

        return cachedClient;
    }

    private static string BuildReportServerConfigurationKey(string reportServerId)
    {
        return "rsconfig_" + reportServerId;
    }

    /// <summary>
    /// Rewrites the body when the request is an ASP.NET AJAX partial postback or the response has a
    /// listed text type. A body starting with "1|" is parsed as a pipe-delimited update-panel
    /// response; any other text is rewritten as plain HTML. All other content is streamed through
    /// unchanged.
    /// </summary>
    private static async Task ProcessResponseContent(HttpContext context, HttpResponseMessage responseMessage, string reportId)
    {
        if (context.Request.Headers["X-MicrosoftAjax"] == "Delta=true" ||
            IsContentOfType(responseMessage, _contentsToCheck))
        {
            var responseBody = await responseMessage.Content.ReadAsStringAsync();
            if (responseBody.StartsWith("1|"))
            {
                responseBody = RewriteUpdatePanelBody(responseBody, reportId, context.Request.PathBase);
            }
            else
            {
                responseBody = RewriteHtml(responseBody, reportId, context.Request.PathBase);
            }

            // The rewritten body usually differs in length from the copied Content-Length, so that
            // header is removed.
            context.Response.Headers.Remove("Content-Length");
            // Only the media type is set; any charset parameter from the server is not carried
            // over.
            context.Response.ContentType = responseMessage.Content.Headers.ContentType?.MediaType;
            await context.Response.WriteAsync(responseBody);
        }
        else
        {
            await responseMessage.Content.CopyToAsync(context.Response.Body);
        }
    }

    private static bool IsContentOfType(HttpResponseMessage responseMessage, List<string> types)
    {
        var result = false;

        // A missing content type counts as not matching.
        if (responseMessage.Content?.Headers?.ContentType?.MediaType != null)
        {
            result = types.Contains(responseMessage.Content.Headers.ContentType.MediaType);
        }

        return result;
    }

    private async Task<HttpRequestMessage> CreateTargetMessage(HttpContext context, Uri targetUri)
    {
        var requestMessage = new HttpRequestMessage();
        await CopyFromOriginalRequestContentAndHeaders(context, requestMessage);
        // The client's query string is appended to the target. If the target already has a query,
        // '?' becomes '&', e.g. target "…/ReportServer?/F/R" with query "?rs:Format=PDF" gives
        // "…/ReportServer?/F/R&rs:Format=PDF". Every '?' in the query is replaced, not only the
        // first.
        var query = context.Request.QueryString.HasValue ? context.Request.QueryString.ToString() : "";
        if (targetUri.OriginalString.Contains('?'))
        {
            query = query.Replace("?", "&");
        }

        targetUri = new Uri(targetUri.OriginalString + query);
        requestMessage.RequestUri = targetUri;
        // Set after the client headers are copied, so the Host header sent upstream is the report
        // server's, not the proxy's.
        requestMessage.Headers.Host = targetUri.Host;
        requestMessage.Method = GetMethod(context.Request.Method);

        return requestMessage;
    }

    private async Task CopyFromOriginalRequestContentAndHeaders(HttpContext context,
        HttpRequestMessage requestMessage)
    {
        // Methods that normally carry no body are sent without content. For the others, the body
        // is read fully as a string.
        var requestMethod = context.Request.Method;
        if (!HttpMethods.IsGet(requestMethod) &&
            !HttpMethods.IsHead(requestMethod) &&
            !HttpMethods.IsDelete(requestMethod) &&
            !HttpMethods.IsTrace(requestMethod))
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            var split = context.Request.Headers.ContentType.ToString().Split(";");
            // The media type is the part before the first ';'. Charset is handled separately, and
            // an empty media type defaults to form-urlencoded.
            var mediaType = split[0].Trim(); // trim any leading whitespace from media type
            var encoding = EncodingHelper.GetRequestEncoding(context.Request.Headers.ContentType);
            requestMessage.Content = new StringContent(body, encoding, mediaType == "" ? "application/x-www-form-urlencoded" : mediaType);
        }

        foreach (var header in context.Request.Headers)
        {
            // Leaving out Accept-Encoding means the report server isn't asked for a compressed
            // body, which the text rewriting reads as a plain string.
            if (header.Key != "Accept-Encoding")
            {
                // Content headers such as Content-Type are refused by request headers; they reach
                // the server through the StringContent instead.
                requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }
        }
    }

    private void CopyFromTargetResponseHeaders(HttpContext context, HttpResponseMessage responseMessage, string reportId)
    {
        foreach (var header in responseMessage.Headers)
        {
            context.Response.Headers[header.Key] = header.Value.ToArray();
        }

        foreach (var header in responseMessage.Content.Headers)
        {
            context.Response.Headers[header.Key] = header.Value.ToArray();
        }

        // The server hosting this app manages the framing of its own response, so the upstream
        // transfer-encoding header is removed.
        context.Response.Headers.Remove("transfer-encoding");

        // For 302 Found, the Location is resolved against the upstream request URI and re-pointed
        // at the proxy. E.g. "/ReportServer/Pages/ReportViewer.aspx?x" for report 7 becomes
        // "{externalHost}/proxy/7/ReportServer/Pages/ReportViewer.aspx?x".
        if (responseMessage.StatusCode == HttpStatusCode.Found)
        {
            string uri = context.Response.Headers.Location.ToString();
            var uriValue = new Uri(responseMessage.RequestMessage!.RequestUri!, uri);
            var externalHost = _uriBuilder.BuildHostRequest(context.Request);
            var location = externalHost + "/proxy/" + reportId + uriValue.PathAndQuery;
            context.Response.Headers.Location = location;
        }
    }

    /// <summary>
    /// Known methods map to the shared HttpMethod instances; any other verb is passed through as a
    /// new HttpMethod.
    /// </summary>
    private static HttpMethod GetMethod(string method)
    {
        if (HttpMethods.IsDelete(method)) return HttpMethod.Delete;
        if (HttpMethods.IsGet(method)) return HttpMethod.Get;
        if (HttpMethods.IsHead(method)) return HttpMethod.Head;
        if (HttpMethods.IsOptions(method)) return HttpMethod.Options;
        if (HttpMethods.IsPost(method)) return HttpMethod.Post;
        if (HttpMethods.IsPut(method)) return HttpMethod.Put;
        if (HttpMethods.IsTrace(method)) return HttpMethod.Trace;
        return new HttpMethod(method);
    }

    /// <summary>
    /// Splits the path after the prefix on '/', where element 0 is empty. "/api/abc" yields report
    /// id "abc" as a non-proxy route. "/proxy/abc/ReportServer/Pages/x.aspx" yields "abc" plus the
    /// remainder "ReportServer/Pages/x.aspx" as a proxy route. "/proxy/abc" alone doesn't match and
    /// returns null.
    /// </summary>
    private static UriModel BuildTargetUri(HttpRequest request)
    {
        if (request.Path.StartsWithSegments("/api", out var remainingPath))
        {
            var splittedPath = remainingPath.ToString().Split('/');
            if (splittedPath.Length > 1)
            {
                return new UriModel(null, splittedPath[1], false);
            }
        }

        if (request.Path.StartsWithSegments("/proxy", out remainingPath))
        {
            var splittedPath = remainingPath.ToString().Split('/');
            if (splittedPath.Length > 2)
            {
                return new UriModel(string.Join("/", splittedPath.Skip(2)), splittedPath[1], true);
            }
        }

        return null;
    }

    /// <summary>
    /// Rewrite html code inside UpdatePanel response body. Update contentLength of the element as well.
    /// </summary>
    /// <param name="body"></param>
    /// <param name="reportId"></param>
    /// <param name="pathBase"></param>
    /// <returns></returns>
    private static string RewriteUpdatePanelBody(string body, string reportId, string pathBase)
    {
        var splittedResult = ScriptManagerSplitter().Split(body); 
        
        // Each partial-page entry is length|type|id|content. When a type token matches (or the
        // next piece is markup), i-1 holds the length and i is advanced past the id to the
        // content. The length grows by the change in UTF-8 bytes. E.g. content "/ReportServer" (13
        // bytes) becomes "/proxy/r1/ReportServer" (22 bytes) with an empty path base, so a length
        // of 13 becomes 22.
        for (int i = 0; i < splittedResult.Length - 1; i++)
        {
            if (_panelTypes.Contains(splittedResult[i]) || (splittedResult.Length > (i + 2) && splittedResult[i + 1].StartsWith('<')))
            {
                int contentLengthIndex = i - 1;
                i += 2;
                var contentLengthOriginal = int.Parse(splittedResult[contentLengthIndex]);
                var sizeResponseBefore = Encoding.UTF8.GetByteCount(splittedResult[i]);
                splittedResult[i] = RewriteHtml(splittedResult[i], reportId, pathBase);
                var sizeResponseAfter = Encoding.UTF8.GetByteCount(splittedResult[i]);
                var contentLength = contentLengthOriginal + (sizeResponseAfter - sizeResponseBefore);
                splittedResult[contentLengthIndex] = contentLength.ToString();
            }
        }

        // Joining with '|' restores the separators that the split removed.
        return string.Join("|", splittedResult);
    }
    
    
    /// <summary>
    /// Splits on a '|' only when it is not preceded by an open, unclosed '&lt;', so pipes inside
    /// tag markup stay in their piece.
    /// </summary>
    [GeneratedRegex("(?<!<[^>]*)\\|")]
    private static partial Regex ScriptManagerSplitter();

    /// <summary>
    /// The order of these replacements matters: the second inserts "/ReportServer", which the first
    /// would rewrite again if it ran later. E.g. "./ReportViewer.aspx" with path base "/app" and
    /// report "7" becomes "/app/proxy/7/ReportServer/Pages/ReportViewer.aspx".
    /// </summary>
    private static string RewriteHtml(string html, string reportId, string pathBase)
    {
        return html
            .Replace("/ReportServer", pathBase + "/proxy/" + reportId + "/ReportServer")
            .Replace("./ReportViewer", pathBase + "/proxy/" + reportId + "/ReportServer/Pages/ReportViewer");
    }
}
