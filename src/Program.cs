/*
 * Configures and runs the web host: binds configuration sections, registers services, and sets up
 * sessions, telemetry and combined cookie, OpenID Connect and JWT bearer authentication whose
 * options are resolved per tenant. Requests pass through session, authentication and authorization
 * middleware before reaching controllers.
 */
using obvoVio.ReportingServices.Plugin;
using obvoVio.ReportingServices.Plugin.Abstractions;
using obvoVio.ReportingServices.Plugin.Configs;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using System.Text.Json.Serialization;

class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        var identityConfig = new IdentityConfig();
        builder.Configuration.GetSection("IdentityConfig").Bind(identityConfig);

        var versionSettings = new VersionSettings();
        // VersionSettings is bound eagerly as well as through Configure below, because its Version
        // must be known now to choose the IService implementation.
        builder.Configuration.GetSection("VersionSettings").Bind(versionSettings);

        builder.Services.AddTransient<IHttpContextAccessor, HttpContextAccessor>();

        //Configs
        builder.Services.Configure<MongoSettings>(builder.Configuration.GetSection("MongoSettings"));
        builder.Services.Configure<VersionSettings>(builder.Configuration.GetSection("VersionSettings"));
        builder.Services.Configure<CacheSettings>(builder.Configuration.GetSection("CacheSettings"));
        builder.Services.Configure<EncryptionConfig>(builder.Configuration.GetSection("EncryptionConfig"));
        builder.Services.Configure<IdentityConfig>(builder.Configuration.GetSection("IdentityConfig"));

        builder.Services.AddControllers();
        builder.Services.AddAuthorization();

        builder.Services.AddSingleton<MongoConfiguration>();
        // Below version 3 users and workspaces live in the one configured database.
        if (versionSettings.Version < 3)
        {
            // The choice is fixed at startup: versions below 3 get MongoService, all others
            // RestService.
            builder.Services.AddSingleton<IService, MongoService>();
        }
        else
        {
            builder.Services.AddSingleton<IService, RestService>();
        }
        builder.Services.AddSingleton<IMemoryCache, MemoryCache>();
        builder.Services.AddSingleton<IEncrypter, Encrypter>();
        builder.Services.AddSingleton<ICache, InMemoryCache>();

        builder.Services.AddSingleton<IReportSecurityValidator, ReportSecurityValidator>();
        builder.Services.AddSingleton<IRepository, MongoRepository>();
        builder.Services.AddSingleton<IUriBuilder, BaseUriBuilder>();

        //token authentication
        builder.Services.AddDistributedMemoryCache();

        // Session data lives in the in-process memory cache registered just above, so it is lost
        // on restart and not shared between instances; ClaimsResolver stores userinfo JSON there.
        builder.Services.AddSession(options =>
        {
            options.IdleTimeout = TimeSpan.FromMinutes(500); // Adjust as needed
        });

        // As a singleton, ClaimsResolver receives per-request data only through the HttpContext
        // passed to it.
        builder.Services.AddSingleton<ClaimsResolver>();

        builder.Services.AddOpenTelemetry()
           .WithMetrics(metrics =>
           {
               metrics
                   .AddRuntimeInstrumentation()
                   .AddAspNetCoreInstrumentation()
                   .AddMeter(
                       "Microsoft.AspNetCore.Hosting",
                       "Microsoft.AspNetCore.Server.Kestrel",
                       "System.Net.Http");
           })
           .WithTracing(tracing =>
           {
               // The trace source name comes from OTEL_SERVICE_NAME; the null-forgiving operator
               // only silences the compiler when it is absent.
               tracing
                   .AddAspNetCoreInstrumentation()
                   .AddHttpClientInstrumentation()
                   .AddSource(builder.Configuration.GetValue<string>("OTEL_SERVICE_NAME")!);
           });

        // The OTLP exporter applies to both the metrics and the tracing set up above.
        builder.Services.AddOpenTelemetry()
         .UseOtlpExporter();

        builder.Services
            .AddAuthentication(options =>
            {
                // Every request is forwarded through dynamic_schema, while challenges go to OpenID
                // Connect and so redirect to sign-in.
                options.DefaultScheme = "dynamic_schema";
                options.DefaultChallengeScheme = "OpenIdConnect";
            })
            .AddCookie()
            .AddOpenIdConnect()
            .AddJwtBearer()
            .AddPolicyScheme("dynamic_schema", "dynamic_schema", options =>
            {
                options.ForwardDefaultSelector = context =>
                {
                    string authorization = context.Request.Headers[Microsoft.Net.Http.Headers.HeaderNames.Authorization];
                    // The prefix test is case-sensitive: Bearer abc goes to JwtBearer, but bearer
                    // abc or a missing header falls back to cookies.
                    if (!string.IsNullOrEmpty(authorization) && authorization.StartsWith("Bearer "))
                        return JwtBearerDefaults.AuthenticationScheme;
                    return "Cookies";
                };
            });

        // One TenantProvider instance is shared by ClaimsResolver and the per-tenant options
        // classes.
        builder.Services.AddSingleton<TenantProvider>();

        // These monitors replace the default options monitors so that options are built per tenant
        // instead of once per scheme name.
        builder.Services.AddSingleton<IOptionsMonitor<OpenIdConnectOptions>, OpenIdConnectOptionsProvider>();
        builder.Services.AddSingleton<IConfigureOptions<OpenIdConnectOptions>, OpenIdConnectOptionsInitializer>();

        // The options factory calls this with the scheme name; since it implements
        // IConfigureNamedOptions, its named Configure overload runs.
        builder.Services.AddTransient<IConfigureOptions<JwtBearerOptions>, JwtBearerMultiTenantOptions>();

        builder.Services.AddSingleton<IOptionsMonitor<JwtBearerOptions>, JwtBearerOptionsProvider>();

        var app = builder.Build();

        if (!app.Environment.IsDevelopment())
        {
            // HSTS is sent only outside development.
            app.UseHsts();
        }

        // Session must be loaded before authentication and controllers run, since ClaimsResolver
        // reads it during the request.
        app.UseSession();

        app.UseAuthentication();

        app.UseAuthorization();

        app.MapControllers();

        app.UseMiddleware<ReverseProxyMiddleware>();

        app.Run();
    }
}
