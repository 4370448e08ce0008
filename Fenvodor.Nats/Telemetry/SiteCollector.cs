using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;

namespace Fenvodor.Nats.Telemetry;

/// <summary>
/// A site's local OTLP/HTTP relay. It takes <c>POST /v1/{logs|metrics|traces}</c> on a loopback port, keeps each
/// export as a file in its directory and forwards the files in order to the hub's ingest with the ingest token,
/// deleting each once the hub accepts it, so telemetry survives an outage of the link or a restart. It reports the
/// site's resources and its own backlog the same way (meter <c>Fenvodor.Site</c>).
/// </summary>
/// <param name="options">The hub to forward to.</param>
/// <param name="directory">Where exports wait until the hub takes them.</param>
public sealed class SiteCollector(SiteCollectorOptions options, string directory) : IAsyncDisposable
{
    private const string Partial = ".part";
    private static readonly TimeSpan s_idle = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan s_retry = TimeSpan.FromSeconds(15);

    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _arrived = new(0);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Meter _meter = new("Fenvodor.Site");
    private IHost? _host;
    private MeterProvider? _health;
    private Task _forwarding = Task.CompletedTask;

    /// <summary>The local address the site's exporters send to; null until started, and without a hub to forward to.</summary>
    public Uri? Endpoint { get; private set; }

    /// <summary>The ingest token the forwarded exports carry; set by <see cref="SiteIngest"/>.</summary>
    internal string? Token { get; set; }

    /// <summary>Starts listening and forwarding, beginning with what earlier runs left in the directory.</summary>
    public async Task StartAsync(ILogger<SiteCollector> logger)
    {
        if (options.Endpoint is not { } hub)
        {
            logger.LogWarning("No {Setting} is set, so the site's telemetry is not sent to the platform.", "Fenvodor:Telemetry:Endpoint");
            return;
        }

        Directory.CreateDirectory(directory);

        _host = new HostBuilder()
            .ConfigureServices(services => services
                // Neither console signals nor the gateway's tracing reach this host: it stops when it is disposed,
                // and the exports it takes are not traced themselves.
                .AddSingleton<IHostLifetime, Unattended>()
                .AddSingleton(new ActivitySource("Fenvodor.SiteCollector")))
            .ConfigureWebHost(web => web
                .UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0))
                .Configure(app => app.Run(ReceiveAsync)))
            .Build();
        await _host.StartAsync();

        var address = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Endpoint = new Uri(address);
        _forwarding = ForwardAsync(hub, logger, _stop.Token);
        _health = CollectHealth(Endpoint);
        logger.LogInformation("The site's telemetry collector listens at {Endpoint} and forwards to {Hub}.", Endpoint, hub);
    }

    /// <summary>Stops listening and forwarding; what was not forwarded stays in the directory for the next start.</summary>
    public async ValueTask DisposeAsync()
    {
        // The last readings are exported while the collector still listens, so they are kept with the rest.
        _health?.Dispose();
        _meter.Dispose();
        if (_host is not null)
        {
            await _host.StopAsync();
            _host.Dispose();
        }

        _stop.Cancel();
        await _forwarding;
        _http.Dispose();
        _stop.Dispose();
    }

    /// <summary>
    /// Exports the site's resources and the collector's backlog to the collector itself, so they are forwarded like
    /// the rest, every <c>OTEL_METRIC_EXPORT_INTERVAL</c> ms (60 s by default).
    /// </summary>
    private MeterProvider CollectHealth(Uri endpoint)
    {
        _meter.CreateObservableGauge("fenvodor.site.memory.limit", () => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, "By",
            "The memory the machine, or the container, makes available.");
        _meter.CreateObservableGauge("fenvodor.site.disk.available", () => new DriveInfo(directory).AvailableFreeSpace, "By",
            "The free space on the disk where the collector keeps its files.");
        _meter.CreateObservableGauge("fenvodor.site.collector.backlog", () => Waiting().Count(), "{export}",
            "The exports waiting to be forwarded to the platform.");
        _meter.CreateObservableGauge("fenvodor.site.collector.backlog.size", () => Waiting().Sum(file => file.Exists ? file.Length : 0), "By",
            "The size of the exports waiting to be forwarded to the platform.");
        return Sdk.CreateMeterProviderBuilder()
            .ConfigureResource(resource => resource.AddService("fenvodor-site-collector"))
            .AddMeter(_meter.Name)
            .AddOtlpExporter(exporter => (exporter.Endpoint, exporter.Protocol) = (new Uri(endpoint, "v1/metrics"), OtlpExportProtocol.HttpProtobuf))
            .Build();
    }

    /// <summary>The exports in the directory that wait to be forwarded.</summary>
    private IEnumerable<FileInfo> Waiting()
        => new DirectoryInfo(directory).EnumerateFiles().Where(file => !file.Name.EndsWith(Partial, StringComparison.Ordinal));

    private async Task ReceiveAsync(HttpContext context)
    {
        var signal = context.Request.Path.Value switch
        {
            "/v1/logs" => "logs",
            "/v1/metrics" => "metrics",
            "/v1/traces" => "traces",
            _ => null,
        };
        if (signal is null || !HttpMethods.IsPost(context.Request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // The name sorts by arrival and ends in the signal; the file is renamed into place once complete.
        var file = Path.Combine(directory, $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}.{signal}");
        await using (var partial = File.Create(file + Partial))
        {
            await context.Request.Body.CopyToAsync(partial, context.RequestAborted);
        }

        File.Move(file + Partial, file);
        if (_arrived.CurrentCount == 0)
        {
            _arrived.Release();
        }

        // An empty body is an empty export response, meaning all was accepted.
        context.Response.ContentType = "application/x-protobuf";
    }

    private async Task ForwardAsync(Uri hub, ILogger logger, CancellationToken stop)
    {
        try
        {
            while (true)
            {
                if (await ForwardPendingAsync(hub, logger, stop))
                {
                    await _arrived.WaitAsync(s_idle, stop);
                }
                else
                {
                    await Task.Delay(s_retry, stop);
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>Sends the buffered files oldest first; false when the hub could not take one, which is kept.</summary>
    private async Task<bool> ForwardPendingAsync(Uri hub, ILogger logger, CancellationToken stop)
    {
        foreach (var file in Waiting().Select(file => file.FullName).Order(StringComparer.Ordinal).ToList())
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(hub.AbsoluteUri.TrimEnd('/') + "/v1/" + Path.GetExtension(file)[1..]))
                {
                    Content = new ByteArrayContent(await File.ReadAllBytesAsync(file, stop)),
                };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);

                using var suppressed = SuppressInstrumentationScope.Begin();
                using var response = await _http.SendAsync(request, stop);

                // An export the hub finds malformed or too large is never taken, so it is dropped rather than
                // holding up the ones behind it; any other refusal is tried again.
                if (!response.IsSuccessStatusCode)
                {
                    var dropped = response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge;
                    logger.LogWarning("The platform answered {Status} to the site's telemetry in {File}, so the collector {Action}.",
                        (int)response.StatusCode, file, dropped ? "drops it" : $"keeps it and tries again in {s_retry.TotalSeconds} s");
                    if (!dropped)
                    {
                        return false;
                    }
                }

                File.Delete(file);
            }
            catch (Exception failure) when (failure is HttpRequestException or IOException or UnauthorizedAccessException
                                            || failure is OperationCanceledException && !stop.IsCancellationRequested)
            {
                logger.LogWarning(failure, "The site's telemetry could not be forwarded, so the collector keeps it and tries again in {Retry} s.", s_retry.TotalSeconds);
                return false;
            }
        }

        return true;
    }

    /// <summary>A lifetime that leaves starting and stopping to the collector.</summary>
    private sealed class Unattended : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
