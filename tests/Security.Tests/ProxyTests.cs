/*
 * Reports opened end to end through the real Program and the stand-ins: the report page and the
 * proxy with links rewritten, the validator's refusals, the single-database layout, and telemetry.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using obvoVio.ReportingServices.Plugin.Abstractions;
using obvoVio.ReportingServices.Plugin.Stubs;

namespace obvoVio.ReportingServices.Plugin.Tests;

public class ProxyTests
{
    private const string DetailLink = "href=\"/proxy/sales/ReportServer/Pages/ReportViewer.aspx?/Sales/Detail\"";
    private const string ChartLink = "href=\"/proxy/sales/ReportServer/Pages/ReportViewer.aspx?/Sales/Chart\"";

    [Fact]
    public async Task ReportOpensWithItsLinksRewritten()
    {
        var client = Service.Client(await Service.StartAsync());

        // The stored path of report sales carries the query ?/Sales/Summary, which the echo page
        // shows as the query the report server received.
        var page = await (await Service.GetAsync(client, "/api/sales", "member")).Content.ReadAsStringAsync();

        Assert.Contains("method: GET", page);
        Assert.Contains("query: ?/Sales/Summary", page);
        Assert.Contains(DetailLink, page);
        Assert.Contains(ChartLink, page);
        // A link that keeps the bare /ReportServer prefix would send the browser straight to the
        // report server, past the proxy.
        Assert.DoesNotContain("href=\"/ReportServer", page);
    }

    [Fact]
    public async Task AjaxDeltaThroughTheProxyKeepsItsLengthRight()
    {
        var client = Service.Client(await Service.StartAsync());
        // A posted form, so the proxy has to pass on the body as well as the path and query.
        var request = new HttpRequestMessage(HttpMethod.Post, "/proxy/sales/ReportServer/Pages/ReportViewer.aspx?/Sales/Summary")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["a"] = "1", ["b"] = "x" })
        };
        request.Headers.Authorization = new("Bearer", await Service.TokenAsync("member"));
        request.Headers.Add("X-MicrosoftAjax", "Delta=true");

        var fields = (await (await client.SendAsync(request)).Content.ReadAsStringAsync()).Split('|');

        Assert.Equal(("1", "updatePanel"), (fields[0], fields[5]));
        Assert.Equal(fields[7].Length, int.Parse(fields[4]));
        Assert.Contains("method: POST", fields[7]);
        // The form pairs arrive in the order they were posted, and the echo HTML-encodes the
        // ampersand between them.
        Assert.Contains("body: a=1&amp;b=x", fields[7]);
        Assert.Contains(DetailLink, fields[7]);
    }

    /// <summary>
    /// The three refused users get a 500 whose body carries the validator's message, and admin gets
    /// the report page with its rewritten link.
    /// </summary>
    [Theory]
    [InlineData("stranger", HttpStatusCode.InternalServerError, ReportSecurityValidatorTests.NoPermission)]
    [InlineData("outsider", HttpStatusCode.InternalServerError, ReportSecurityValidatorTests.NoPermission)]
    [InlineData("nogroup", HttpStatusCode.InternalServerError, ReportSecurityValidatorTests.NoGroup)]
    [InlineData("admin", HttpStatusCode.OK, DetailLink)]
    public async Task ValidatorDecidesWhoOpensTheReport(string username, HttpStatusCode status, string text)
    {
        var client = Service.Client(await Service.StartAsync());

        var response = await Service.GetAsync(client, "/api/sales", username);

        Assert.Equal(status, response.StatusCode);
        Assert.Contains(text, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UnknownReportAndNoSignInAreRefused()
    {
        var client = Service.Client(await Service.StartAsync());

        var unknown = await Service.GetAsync(client, "/api/nope", "member");
        // No token at all, to see how the proxy handles a request that isn't signed in.
        var anonymous = await Service.GetAsync(client, "/proxy/sales/ReportServer/Pages/ReportViewer.aspx", null);

        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("Report not found", await unknown.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
        // The redirect carries the full external URL, with the https scheme and host of the
        // client's base address, and its path percent-encoded.
        Assert.Equal("/authorize/forward?url=https://acme.localhost%2fproxy%2fsales%2fReportServer%2fPages%2fReportViewer.aspx",
            anonymous.Headers.Location!.ToString());
    }

    [Fact]
    public async Task ProxyPathNamingAnotherServerIsRefused()
    {
        var client = Service.Client(await Service.StartAsync());

        var response = await Service.GetAsync(client, "/proxy/sales/http://127.0.0.1:5101/acme/.well-known/openid-configuration", "member");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.DoesNotContain("issuer", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task VersionTwoOpensTheReportWithTheUserFromMongoService()
    {
        // Version 2 selects the one-database layout, which reads the database named by the
        // encrypted connection string.
        var factory = await Service.StartAsync(("VersionSettings:Version", "2"), ("MongoSettings:EncryptedConnectionString", Service.AcmeConnectionString));

        var page = await (await Service.GetAsync(Service.Client(factory), "/api/sales", "member")).Content.ReadAsStringAsync();

        // In this layout the user is loaded by MongoService, the IService that the container
        // resolves.
        Assert.IsType<MongoService>(factory.Services.GetRequiredService<IService>());
        Assert.Contains(DetailLink, page);
    }

    [Fact]
    public async Task TracesAndMetricsReachTheOtlpReceiver()
    {
        // Short export delays let traces and metrics leave within the polling window below.
        var factory = await Service.StartAsync(("OTEL_EXPORTER_OTLP_ENDPOINT", "http://127.0.0.1:4318"), ("OTEL_EXPORTER_OTLP_PROTOCOL", "http/protobuf"),
            ("OTEL_BSP_SCHEDULE_DELAY", "100"), ("OTEL_METRIC_EXPORT_INTERVAL", "200"));

        await Service.GetAsync(Service.Client(factory), "/api/sales", "member");
        // Polls up to 100 times at 100 ms each, about ten seconds in all, and stops once both
        // paths have arrived; Received is read through the type, so entries sent during other
        // tests in the run count as well.
        for (var i = 0; i < 100 && !(OtlpStandIn.Received.ContainsKey("/v1/traces") && OtlpStandIn.Received.ContainsKey("/v1/metrics")); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(OtlpStandIn.Received.ContainsKey("/v1/traces"));
        Assert.True(OtlpStandIn.Received.ContainsKey("/v1/metrics"));
    }
}
