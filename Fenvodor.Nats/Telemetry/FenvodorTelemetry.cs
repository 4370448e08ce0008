using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;

namespace Fenvodor.Nats.Telemetry;

/// <summary>The process's OpenTelemetry: resource, providers, OTLP export of logs and metrics, and <c>/metrics</c>.</summary>
public static class FenvodorTelemetry
{
    /// <summary>The hub's telemetry settings: <c>Endpoint</c> (the ingest's base address) and <c>Token</c>.</summary>
    public const string Section = "Fenvodor:Telemetry";

    /// <summary>
    /// Adds the three providers under <paramref name="serviceName"/> and <paramref name="resourceAttributes"/>, and
    /// exports logs and metrics over OTLP to <paramref name="endpoint"/> with <paramref name="token"/>, for the signals
    /// <paramref name="sends"/> allows. Endpoint and token are read at each export. No trace exporter is added.
    /// </summary>
    public static IServiceCollection AddFenvodorTelemetry(
        this IServiceCollection services,
        string serviceName,
        Func<IServiceProvider, string?> token,
        IEnumerable<KeyValuePair<string, object>> resourceAttributes,
        Func<IServiceProvider, Uri?> endpoint,
        Func<IServiceProvider, string, bool> sends)
        => services.AddTelemetry(serviceName, resourceAttributes,
            provider => new IngestTarget(() => token(provider), () => endpoint(provider), signal => sends(provider, signal)));

    /// <summary>
    /// The hub's form of <see cref="AddFenvodorTelemetry"/>: the instance id becomes <c>service.instance.id</c>,
    /// and logs and metrics go to the ingest <c>Fenvodor:Telemetry:*</c> names, if it names one.
    /// </summary>
    public static IServiceCollection AddFenvodorHubTelemetry(this IServiceCollection services, string serviceName, string instanceId, IConfiguration configuration)
    {
        var ingest = configuration.IngestOf();
        return services.AddTelemetry(serviceName, new Dictionary<string, object> { ["service.instance.id"] = instanceId },
            ingest is null ? null : _ => ingest);
    }

    /// <summary>Adds <paramref name="meters"/> and the Prometheus reader that <see cref="MapFenvodorHubMetrics"/> serves.</summary>
    public static IServiceCollection AddFenvodorHubMetrics(this IServiceCollection services, IConfiguration configuration, string[] meters)
    {
        services.AddOpenTelemetry().WithMetrics(metrics => metrics.AddMeter(meters).AddPrometheusExporter());
        return services;
    }

    /// <summary>Serves the metrics in the Prometheus text format at <c>/metrics</c>.</summary>
    public static IEndpointConventionBuilder MapFenvodorHubMetrics(this IEndpointRouteBuilder endpoints)
        => endpoints.MapPrometheusScrapingEndpoint("/metrics");

    /// <summary>The ingest <c>Fenvodor:Telemetry:Endpoint</c> names, with <c>Fenvodor:Telemetry:Token</c>; null without an absolute endpoint.</summary>
    public static IngestTarget? IngestOf(this IConfiguration configuration)
    {
        var section = configuration.GetSection(Section);
        return Uri.TryCreate(section["Endpoint"], UriKind.Absolute, out var endpoint)
            ? new IngestTarget(() => section["Token"], () => endpoint, _ => true)
            : null;
    }

    private static IServiceCollection AddTelemetry(
        this IServiceCollection services,
        string serviceName,
        IEnumerable<KeyValuePair<string, object>> resourceAttributes,
        Func<IServiceProvider, IngestTarget>? ingest)
    {
        services.AddOpenTelemetry()
            .ConfigureResource(resource => resource.AddService(serviceName, autoGenerateServiceInstanceId: false).AddAttributes(resourceAttributes))
            .WithTracing()
            .WithMetrics(metrics =>
            {
                if (ingest is not null)
                {
                    metrics.AddReader(provider => new PeriodicExportingMetricReader(new OtlpMetricExporter(ingest(provider).ExporterOptions("metrics"))));
                }
            })
            .WithLogging(logging =>
            {
                if (ingest is not null)
                {
                    logging.AddProcessor(provider => new BatchLogRecordExportProcessor(new OtlpLogExporter(ingest(provider).ExporterOptions("logs"))));
                }
            });

        return services;
    }
}
