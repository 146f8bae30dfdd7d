/*
 * MongoRepository as the program's own services build it, against the MongoDB stand-in: reports and
 * their report servers by the Plugins path and the standalone path, per tenant from version 3 and
 * from the one database below it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using obvoVio.ReportingServices.Plugin.Abstractions;

namespace obvoVio.ReportingServices.Plugin.Tests;

public class RepositoryTests
{
    // Not async, so that the request context set here stays for the calling test.
    private static IRepository Repository(IServiceProvider services, string host)
    {
        // The repository reads the tenant from this host: acme.localhost loads the acme data,
        // while other.localhost fails.
        var context = new DefaultHttpContext();
        context.Request.Host = new HostString(host);
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
        return services.GetRequiredService<IRepository>();
    }

    [Fact]
    public async Task ReportAndPluginReportServerLoadThroughTheTenantsDatabase()
    {
        var repository = Repository((await Service.StartAsync()).Services, "acme.localhost");

        var report = await repository.GetReportAsync("sales");
        // The report's ReportServerId, 100 for sales, links it to a server stored among the
        // Plugins entries.
        var server = await repository.GetReportServerConfigurationAsync(report.ReportServerId);

        Assert.Equal(("sales", "Sales summary", "ReportServer/Pages/ReportViewer.aspx?/Sales/Summary", 10, 100),
            (report.Id, report.Name, report.RelativePath, report.WorkspaceId, report.ReportServerId));
        // Permissions arrive as the stored group ids, in their stored order.
        Assert.Equal(new[] { 20, 22 }, report.Permissions);
        Assert.Equal(("http://127.0.0.1:5102/", 1, 1, "acme"), (server.ReportServerUrl, server.ReportServerType, server.OrganizationId, server.OrganizationName));
        // This server's credentials carry a domain; the standalone one has none.
        Assert.Equal(("reports", "report-password", "ACME"), (server.Credentials.Username, server.Credentials.Password, server.Credentials.Domain));
    }

    [Fact]
    public async Task StandaloneReportServerLoadsWhenNoPluginHasTheId()
    {
        var repository = Repository((await Service.StartAsync()).Services, "acme.localhost");

        // The ledger report points at server 200, which no plugin carries, so the lookup falls
        // through to the standalone path.
        var server = await repository.GetReportServerConfigurationAsync((await repository.GetReportAsync("ledger")).ReportServerId);

        Assert.Equal((200, "standalone", "standalone-password", null), (server.Id, server.Credentials.Username, server.Credentials.Password, server.Credentials.Domain));
        // An id known to neither path gives null rather than an exception.
        Assert.Null(await repository.GetReportServerConfigurationAsync(999));
    }

    [Fact]
    public async Task VersionTwoReadsTheOneConfiguredDatabase()
    {
        var factory = await Service.StartAsync(("VersionSettings:Version", "2"), ("MongoSettings:EncryptedConnectionString", Service.AcmeConnectionString));
        // The host names no known tenant, so success shows the host plays no part in choosing the
        // database in this layout.
        var repository = Repository(factory.Services, "any.localhost");

        var report = await repository.GetReportAsync("sales");

        Assert.Equal("report-password", (await repository.GetReportServerConfigurationAsync(report.ReportServerId)).Credentials.Password);
    }

    [Fact]
    public async Task UnknownReportIsNullAndUnknownTenantThrows()
    {
        var services = (await Service.StartAsync()).Services;
        // An unknown report within a known tenant gives null.
        Assert.Null(await Repository(services, "acme.localhost").GetReportAsync("nope"));

        // The context is set when the lambda runs, so the unknown tenant is what the repository
        // sees, and it throws a plain Exception.
        var error = await Assert.ThrowsAsync<Exception>(() => Repository(services, "other.localhost").GetReportAsync("sales"));
        Assert.Equal("organization not found", error.Message);
    }
}
