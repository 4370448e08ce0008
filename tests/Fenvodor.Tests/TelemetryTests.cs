/*
 * Exercises the gateway's telemetry end to end: each test starts an echo upstream and a gateway
 * host, gives the gateway a route table for a fresh uid, sends calls through it, and then checks
 * what came out. The metrics test scrapes the Prometheus text at /metrics. The other tests point
 * the gateway's telemetry endpoint at an in-process Ingest that records every OTLP/HTTP post, and
 * poll it while forcing the gateway's tracer and logger providers to flush. Attributes are matched
 * inside the raw protobuf bodies by the byte pattern Field builds. Tables put into the hub are
 * deleted in finally blocks, while the site test writes its table into a temporary home directory
 * instead.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Fenvodor.Nats.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Logs;
using OpenTelemetry.Trace;
using Xunit;

namespace Fenvodor.Tests;

/// <summary>The gateway's metrics at /metrics, its spans and access lines at the ingest, and a site's collector.</summary>
public sealed class TelemetryTests
{
    [Fact]
    public async Task MetricsCountCallsByGatewayAndApi()
    {
        await using var upstream = await EchoUpstream.StartAsync();
        await using var gateway = await GatewayHost.StartAsync();
        // The random eight-hex suffix keeps this test's gateway uid, host name and hub key apart
        // from every other run sharing the same hub.
        var uid = "tm-" + Guid.NewGuid().ToString("N")[..8];
        await Hub.PutTableAsync(Hub.Table(uid, $"{uid}.test", upstream.Address));
        try
        {
            // The two calls use different paths under the same API and version, so both are
            // expected to add up to a value of 2 on a single labelled series.
            await gateway.WaitForAsync($"{uid}.test", "/orders/v1/a", HttpStatusCode.OK);
            await gateway.WaitForAsync($"{uid}.test", "/orders/v1/b", HttpStatusCode.OK);

            var metrics = await gateway.Client.GetStringAsync("/metrics");
            // Prometheus text holds one sample per line; keeping only lines labelled with this uid
            // and the orders API leaves out every other series the gateway exports.
            var ours = metrics.Split('\n').Where(line => line.Contains($"fenvodor_gateway_uid=\"{uid}\"") && line.Contains("fenvodor_api_name=\"orders\"")).ToArray();
            // The trailing " 2" is the sample value, so both calls must have landed on the one
            // series with status 200.
            Assert.Contains(ours, line => line.StartsWith("fenvodor_apim_requests_total{") && line.Contains("http_response_status_code=\"200\"") && line.EndsWith(" 2"));
            // The histogram's _count series counts observations, so it too must read 2, and it
            // must carry the gateway name shop-{uid} that the table is expected to give.
            Assert.Contains(ours, line => line.StartsWith("fenvodor_apim_request_duration_seconds_count{") && line.Contains($"fenvodor_gateway_name=\"shop-{uid}\"") && line.EndsWith(" 2"));
        }
        finally
        {
            // Runs even when an assertion fails, so the hub never keeps this test's route table.
            await Hub.DeleteAsync($"routetable.{uid}");
        }
    }

    [Fact]
    public async Task CallSpansReachTheIngestWithoutProbeSpans()
    {
        await using var ingest = await Ingest.StartAsync();
        await using var upstream = await EchoUpstream.StartAsync();
        // The token t0k must come back as a bearer header on every export, which the assertion on
        // Arrived checks.
        await using var gateway = await GatewayHost.StartAsync([$"Fenvodor:Telemetry:Endpoint={ingest.Address}", "Fenvodor:Telemetry:Token=t0k"]);
        var uid = "ts-" + Guid.NewGuid().ToString("N")[..8];
        await Hub.PutTableAsync(Hub.Table(uid, $"{uid}.test", upstream.Address));
        try
        {
            // The probe's span ends before the call's, so it would be exported by the time the call's is.
            await gateway.WaitForAsync("127.0.0.1", "/healthz", HttpStatusCode.OK);
            await gateway.WaitForAsync($"{uid}.test", "/orders/v1/a", HttpStatusCode.OK);

            // Polls until a traces export holds the uid attribute in its protobuf form, flushing
            // every 100 ms for about ten seconds at most.
            var traces = await ingest.WaitForAsync(gateway, "traces", Field("fenvodor.gateway.uid", uid));
            // The server span is named after the route template, not after the concrete path
            // /orders/v1/a.
            Assert.Contains("GET /orders/v1/{**rest}", traces);
            // The test's own client spans share this process and name the probe's address; the probe's server span,
            // named by its path, must be missing.
            Assert.DoesNotContain("GET /healthz", traces);
            // Arrived holds the posts for every signal, so this also covers the log exports, not
            // only the traces.
            Assert.All(ingest.Arrived, arrival => Assert.Equal("Bearer t0k", arrival.Authorization));
        }
        finally
        {
            await Hub.DeleteAsync($"routetable.{uid}");
        }
    }

    [Fact]
    public async Task AccessLinesCarryTheGatewayAndApiFields()
    {
        await using var ingest = await Ingest.StartAsync();
        await using var upstream = await EchoUpstream.StartAsync();
        // Setting the Fenvodor.Apim.AccessLog category to Information lets its lines pass the
        // logging filter and reach the exporter.
        await using var gateway = await GatewayHost.StartAsync(
            [$"Fenvodor:Telemetry:Endpoint={ingest.Address}", "Fenvodor:Telemetry:Token=t0k", "Logging:LogLevel:Fenvodor.Apim.AccessLog=Information"]);
        var uid = "tl-" + Guid.NewGuid().ToString("N")[..8];
        await Hub.PutTableAsync(Hub.Table(uid, $"{uid}.test", upstream.Address));
        try
        {
            await gateway.WaitForAsync($"{uid}.test", "/orders/v1/a", HttpStatusCode.OK);

            // Waits on posts to /v1/logs, which carry the access lines.
            var logs = await ingest.WaitForAsync(gateway, "logs", Field("fenvodor.gateway.uid", uid));
            // Each field is matched in its exact encoding, so a different value, or a value not
            // written as a string, would not match.
            Assert.Contains(Field("fenvodor.gateway.name", "shop-" + uid), logs);
            Assert.Contains(Field("fenvodor.api.name", "orders"), logs);
            Assert.Contains(Field("fenvodor.api.version", "v1"), logs);
        }
        finally
        {
            await Hub.DeleteAsync($"routetable.{uid}");
        }
    }

    [Fact]
    public async Task SiteSpansGoThroughTheCollectorWithTheIngestToken()
    {
        await using var ingest = await Ingest.StartAsync();
        await using var upstream = await EchoUpstream.StartAsync();
        var uid = "tc-" + Guid.NewGuid().ToString("N")[..8];
        // The site's table is read from a file under this home directory rather than put into the
        // hub, so no hub key has to be deleted afterwards.
        var home = Directory.CreateTempSubdirectory("fenvodor-site-").FullName;
        var table = Hub.Table(uid, $"{uid}.test", upstream.Address);
        table["servedBy"] = "site";
        Directory.CreateDirectory(Path.Combine(home, "routetables"));
        await File.WriteAllTextAsync(Path.Combine(home, "routetables", $"routetable-{uid}.json"), table.ToJsonString());

        // Declared outside the using block so the collector can still be disposed after the
        // gateway host is gone.
        SiteCollector collector;
        // The ingest token comes from FENVODOR_INGEST_TOKEN rather than Fenvodor:Telemetry:Token,
        // so the exports are expected to carry site-t0k.
        await using (var gateway = await GatewayHost.StartAsync(
            [$"Fenvodor:Telemetry:Endpoint={ingest.Address}", $"Fenvodor:Apim:Enrolment=enr-{uid}", "Fenvodor:Apim:EnrolmentName=site1", "FENVODOR_INGEST_TOKEN=site-t0k"], home: home))
        {
            // Program.Main starts the collector once the host is built.
            collector = gateway.App.Services.GetRequiredService<SiteIngest>().Collector;
            // The collector reports the site's health every OTEL_METRIC_EXPORT_INTERVAL ms, read as it starts.
            Environment.SetEnvironmentVariable("OTEL_METRIC_EXPORT_INTERVAL", "200");
            await collector.StartAsync(gateway.App.Services.GetRequiredService<ILogger<SiteCollector>>());
            // Clearing the variable once the collector has read it keeps the 200 ms interval out
            // of other tests in the same process.
            Environment.SetEnvironmentVariable("OTEL_METRIC_EXPORT_INTERVAL", null);

            await gateway.WaitForAsync($"{uid}.test", "/orders/v1/a", HttpStatusCode.OK);

            var traces = await ingest.WaitForAsync(gateway, "traces", Field("fenvodor.gateway.uid", uid));
            Assert.Contains("GET /orders/v1/{**rest}", traces);
            // The metrics signal is not flushed by WaitForAsync; the disk gauge arrives through
            // the collector's own periodic reports at the shortened interval.
            Assert.Contains("fenvodor.site.disk.available", await ingest.WaitForAsync(gateway, "metrics", "fenvodor.site.disk.available"));
            // Every export of every signal, sent through the collector, must carry the site token.
            Assert.All(ingest.Arrived, arrival => Assert.Equal("Bearer site-t0k", arrival.Authorization));
        }

        // The collector is disposed only after the gateway host, outside the using block.
        await collector.DisposeAsync();
    }

    /// <summary>A string attribute as OTLP/protobuf writes it: its key, then an AnyValue holding the string.</summary>
    private static string Field(string key, string value) => $"{key}\x12{(char)(value.Length + 2)}\n{(char)value.Length}{value}";

    /// <summary>An OTLP/HTTP receiver on a free loopback port that keeps what arrived, each body as Latin-1 text.</summary>
    private sealed class Ingest : IAsyncDisposable
    {
        private readonly WebApplication _app;

        private Ingest(WebApplication app, string address)
        {
            _app = app;
            Address = address;
        }

        public string Address { get; }

        /// <summary>
        /// A concurrent queue, because Kestrel's request handlers enqueue while the test reads the
        /// queue.
        /// </summary>
        public ConcurrentQueue<(string Signal, string? Authorization, string Body)> Arrived { get; } = new();

        public static async Task<Ingest> StartAsync()
        {
            var port = GatewayHost.FreePort();
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            var app = builder.Build();
            var ingest = new Ingest(app, $"http://127.0.0.1:{port}");
            // Covers /v1/traces, /v1/logs and /v1/metrics, the OTLP/HTTP paths; the last segment
            // becomes the signal name.
            app.MapPost("/v1/{signal}", async (HttpContext context, string signal) =>
            {
                using var body = new MemoryStream();
                await context.Request.Body.CopyToAsync(body);
                // Latin-1 maps each byte to exactly one char, so the binary protobuf survives as a
                // string and Field's patterns compare byte for byte.
                ingest.Arrived.Enqueue((signal, context.Request.Headers.Authorization, Encoding.Latin1.GetString(body.ToArray())));
                // An empty protobuf body with status 200 is accepted by the exporter as a
                // successful export.
                return Results.Bytes([], "application/x-protobuf");
            });
            await app.StartAsync();
            return ingest;
        }

        /// <summary>Flushes the gateway's spans and logs until the signal's exports hold <paramref name="expected"/>.</summary>
        public async Task<string> WaitForAsync(GatewayHost gateway, string signal, string expected)
        {
            for (var attempt = 0; ; attempt++)
            {
                // Only traces and logs are flushed; metrics reach the ingest on their exporter's
                // own interval.
                gateway.App.Services.GetRequiredService<TracerProvider>().ForceFlush();
                gateway.App.Services.GetRequiredService<LoggerProvider>().ForceFlush();
                // Joins every body of this signal received so far, so the expected text may sit in
                // any earlier export.
                var arrived = string.Concat(Arrived.Where(arrival => arrival.Signal == signal).Select(arrival => arrival.Body));
                // Attempts 0 to 100 mean 101 checks and about ten seconds of delays; after that it
                // returns whatever arrived, so the caller's assertion fails instead of the loop
                // running forever.
                if (arrived.Contains(expected) || attempt == 100)
                {
                    return arrived;
                }

                await Task.Delay(100);
            }
        }

        public async ValueTask DisposeAsync() => await _app.DisposeAsync();
    }
}
