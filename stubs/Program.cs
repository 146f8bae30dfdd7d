/*
 * The stand-ins program: starts on 127.0.0.1 the MongoDB stand-in, the identity provider, the
 * report server and the OTLP receiver, each on its own port. Settings (command line or
 * environment): MongoPort, IdentityPort, ReportServerPort, OtlpPort, DataFolder (where
 * mongo-data.json and users.json lie) and ClientSecret (what connect/token expects, unset for none).
 */
namespace obvoVio.ReportingServices.Plugin.Stubs;

public static class StandIns
{
    public static async Task Main(string[] args)
    {
        await StartAsync(args);
        await Task.Delay(Timeout.Infinite);
    }

    public static async Task StartAsync(string[] args)
    {
        var configuration = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
        var folder = configuration["DataFolder"] ?? AppContext.BaseDirectory;
        var loggerFactory = LoggerFactory.Create(logging => logging.AddSimpleConsole(o => o.SingleLine = true));

        var mongo = new MongoStandIn(Path.Combine(folder, "mongo-data.json"), configuration.GetValue("MongoPort", 27018),
            loggerFactory.CreateLogger<MongoStandIn>());
        mongo.Start();

        var identity = new IdentityStandIn(Path.Combine(folder, "users.json"), configuration.GetValue("ClientSecret", "dev-client-secret"));
        await StartHostAsync(args, configuration.GetValue("IdentityPort", 5101), identity.Map);
        await StartHostAsync(args, configuration.GetValue("ReportServerPort", 5102), ReportServerStandIn.Map);
        await StartHostAsync(args, configuration.GetValue("OtlpPort", 4318), OtlpStandIn.Map);
    }

    private static async Task StartHostAsync(string[] args, int port, Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        var app = builder.Build();
        map(app);
        await app.StartAsync();
    }
}
