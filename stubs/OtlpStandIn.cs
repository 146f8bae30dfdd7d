/*
 * Stand-in for an OpenTelemetry collector: accepts OTLP/HTTP exports on /v1/traces and
 * /v1/metrics, logs each one's path and size, and counts them by path.
 */
using System.Collections.Concurrent;

namespace obvoVio.ReportingServices.Plugin.Stubs;

public static class OtlpStandIn
{
    public static readonly ConcurrentDictionary<string, int> Received = new();

    public static void Map(WebApplication app)
    {
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("OtlpStandIn");
        foreach (var path in new[] { "/v1/traces", "/v1/metrics" })
        {
            app.MapPost(path, async (HttpContext context) =>
            {
                using var buffer = new MemoryStream();
                await context.Request.Body.CopyToAsync(buffer);
                logger.LogInformation("otlp: {Path} {Size} bytes", context.Request.Path, buffer.Length);
                Received.AddOrUpdate(path, 1, (_, count) => count + 1);
                return Results.Bytes(Array.Empty<byte>(), "application/x-protobuf");
            });
        }
    }
}
