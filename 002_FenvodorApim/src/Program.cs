/*
 * Main handles the early exits first (a version request, a refusal by the legacy settings guard,
 * an unreadable Windows settings file). It then builds either the splitter application or the
 * gateway, starts the site collector when one was registered and the process is not a Windows
 * service, and runs the host. An exception that OptionsRefusal turns into a refusal ends the run
 * with 1, and the finally block disposes whatever was created. CreateWebApplication layers
 * configuration, telemetry, services, middleware and endpoints in that order. AddTelemetry chooses
 * between site-enrolled telemetry and hub telemetry, then sets up trace sampling and, when there
 * is an ingest target, trace export.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using Fenvodor.Nats;
using Fenvodor.Nats.Telemetry;
using Yarp.ReverseProxy.Configuration;
using Microsoft.Extensions.Logging.EventLog;

namespace Fenvodor.Apim;

public static class Program
{
    public const string ServiceName = "fenvodor-apim";

    public const string DefaultHttpPort = "8080";
    public const string EventLogSource = "Fenvodor.Gateway";

    public static async Task<int> Main(string[] args)
    {
        // A true result ends the process with 0 before the settings checks or any host are
        // touched.
        if (VersionFlag.TryWrite(args, ServiceName, Console.Out))
        {
            return 0;
        }

        // A refusal exits with 1 before anything is built, so there is nothing to dispose.
        if (LegacySettingsGuard.Refuses(args, "the configuration 'fenvodor-backend init' wrote"))
        {
            return 1;
        }

        // The settings file is applied before any builder reads configuration; an unreadable file
        // ends the run with 1 and no host is built.
        if (OperatingSystem.IsWindows() && !StartOnWindows())
        {
            return 1;
        }

        WebApplication? webApp = null;
        SiteCollector? siteCollector = null;

        try
        {
            // When the first argument is exactly "splitter", only the rest go to the splitter, so
            // ["splitter", "--a"] passes ["--a"]; any other arguments all go to the gateway.
            WebApplication app = args is ["splitter", .. var splitterArgs]
                ? Splitter.CreateWebApplication(splitterArgs)
                : CreateWebApplication(args);
            // Set right after the build so the catch can log through the host and the finally can
            // dispose it.
            webApp = app;

            // Null unless SiteIngest was registered, which AddTelemetry does only for an enrolled
            // site.
            SiteCollector? collector = webApp.Services.GetService<SiteIngest>()?.Collector;
            siteCollector = collector;
            if (collector is not null && !WindowsServiceHelpers.IsWindowsService())
            {
                await collector.StartAsync(webApp.Services.GetRequiredService<ILoggerFactory>().CreateLogger<SiteCollector>()).ConfigureAwait(false);
            }

            await webApp.RunAsync().ConfigureAwait(false);

            // Returning Environment.ExitCode lets a code set while the host ran become the
            // process's exit code.
            return Environment.ExitCode;
        }
        catch (Exception exception) when (OptionsRefusal.Of(exception) is { } refusal)
        {
            // Before the host exists there is no logger to write to.
            if (webApp is null)
            {
                Console.Error.WriteLine(refusal);
            }
            else
            {
                webApp.Logger.LogCritical("{Refusal}", refusal);
            }

            return 1;
        }
        finally
        {
            // The application is disposed before the collector, and each only if it was created.
            if (webApp is not null)
            {
                await webApp.DisposeAsync().ConfigureAwait(false);
            }

            if (siteCollector is not null)
            {
                await siteCollector.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>Exposed for integration tests, which host the gateway in-process.</summary>
    public static WebApplication CreateWebApplication(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);

        // The environment file first, so every source below it - appsettings, -e - outranks it.
        ApimInstance.Apply(builder.Configuration);

        // Both are read before services are added because the listeners, route tables and limits
        // registered below depend on them.
        string[] addresses = HostingAddresses.Take(builder);
        bool onSite = SiteGatewaySync.EnrolmentOf(builder.Configuration) is not null;

        AddTelemetry(builder);

        builder.Services.AddFenvodorNats();
        builder.Services.AddApimOptions();
        ApimListeners.AddEntrances(builder.Services, addresses, onSite);
        // Two transform factories and the removal of the server header are chained onto the route
        // table registration.
        builder.Services.AddRouteTables(onSite).AddTransformFactory<ClientCredentialsTransform>().AddTransformFactory<JwtBearerTransform>().WithoutServerHeader();
        builder.Services.AddUpstreams();
        builder.Services.AddGatewayGate();
        builder.Services.AddSubscriptions();
        builder.Services.AddSubscriptionLimits(onSite);
        builder.Services.AddWebhooks();
        builder.Services.AddRequestTimeouts();

        if (OperatingSystem.IsWindows())
        {
            AddWindowsService(builder, onSite);
        }

        // The test hook runs after every default registration and before Build, so its
        // registrations come last.
        configure?.Invoke(builder);

        WebApplication app = builder.Build();

        // These four run ahead of the entrance step and the gate, so requests those later steps
        // stop still pass through them.
        app.UseArrivalStep();
        app.UseTraceResponse();
        app.UseOwnReplyHeaders();
        app.UseAccessLog();

        app.UseEntranceStep();
        app.UseGatewayGate();
        // A route's timeout needs this after routing: without it YARP refuses the route's calls with 500.
        app.UseRequestTimeouts();

        app.MapGet("/healthz", HealthPaths.Ok);

        // Not ready until the route tables have been served.
        app.MapGet("/readyz", (ServedRouteTables routeTables) =>
            routeTables.Ready ? HealthPaths.Ok() : TypedResults.Text("not ready", statusCode: 503));

        app.MapFenvodorHubMetrics();
        // The proxy's own pipeline is shaped by ProxyPipeline.Configure.
        app.MapReverseProxy(ProxyPipeline.Configure);
        WebhookEndpoint.Map(app);

        return app;
    }

    [SupportedOSPlatform("windows")]
    private static void AddWindowsService(WebApplicationBuilder builder, bool site)
    {
        // As a service the host also logs to the Windows Event Log under EventLogSource.
        builder.Host.UseWindowsService();

        builder.Logging.AddEventLog(settings => settings.SourceName = EventLogSource);

        if (site)
        {
            // Only an enrolled site gateway replaces the host lifetime with
            // GatewayServiceLifetime.
            builder.Services.AddSingleton<IHostLifetime, GatewayServiceLifetime>();
        }
    }

    /// <summary>
    /// Applies the gateway's settings file before the host is built. Returns <c>false</c> only when
    /// the file cannot be read, after writing a critical line naming the file.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool StartOnWindows()
    {
        string file = Path.Combine(GatewayEnvironmentFile.WindowsHome, "gateway.env");

        try
        {
            GatewayEnvironmentFile.Apply(file);

            // The host's logging has not been built yet, so a logger factory of its own reports this.
            IReadOnlyList<string> leftOut = GatewayEnvironmentFile.LeftOut(file);
            // Names the file sets but the gateway does not take from it only produce a warning,
            // and the start goes on.
            if (leftOut.Count > 0)
            {
                using ILoggerFactory logging = StartLoggers();
                logging.CreateLogger(ServiceName).LogWarning(
                    "The gateway's settings file {File} sets {Names}, which the gateway does not take from that file, so it started without them.",
                    file, string.Join(", ", leftOut));
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            using ILoggerFactory logging = StartLoggers();
            // Only IO and access errors are caught; any other exception leaves this method outside
            // Main's try and ends the process.
            logging.CreateLogger(ServiceName).LogCritical(
                exception,
                "The gateway could not read its settings file {File}, so it did not start. Give the gateway's service account read access to it, or run install.cmd of the site's folder again.",
                file);
            return false;
        }
    }

    /// <summary>
    /// Each call creates its own factory, which the callers dispose through using.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static ILoggerFactory StartLoggers() => LoggerFactory.Create(logging => logging
        .AddJsonConsole()
        .AddEventLog(settings => settings.SourceName = EventLogSource));

    private static void AddTelemetry(WebApplicationBuilder builder)
    {
        IServiceCollection services = builder.Services;
        ConfigurationManager configuration = builder.Configuration;

        services.AddAccessLineFields();

        // The same enrolment check as in CreateWebApplication: a non-null instance id selects site
        // telemetry.
        string? instance = SiteGatewaySync.EnrolmentOf(configuration);

        IngestTarget? ingest;
        if (instance is not null)
        {
            // The token comes from FENVODOR_INGEST_TOKEN, and the collector works in the
            // "telemetry" folder under the gateway's home directory.
            SiteIngest site = new(configuration["FENVODOR_INGEST_TOKEN"],
                new SiteCollector(SiteCollectorOptions.From(configuration), Path.Combine(ApimOptions.HomeOf(configuration), "telemetry")));
            services.AddSingleton(site);
            services.AddFenvodorTelemetry(ServiceName, _ => site.Token,
                new Dictionary<string, object> { ["service.instance.id"] = instance },
                _ => site.Endpoint, (_, signal) => site.Sends(signal));

            // The lambdas read site.Token and site.Endpoint at each call, not once here.
            ingest = new(() => site.Token, () => site.Endpoint, site.Sends);
        }
        else
        {
            // A missing section falls back to default ApimOptions, and the instance id is
            // formatted with the invariant culture.
            string instanceId = (configuration.GetSection("Fenvodor:Apim").Get<ApimOptions>() ?? new()).InstanceId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            services.AddFenvodorHubTelemetry(ServiceName, instanceId, configuration);
            ingest = configuration.IngestOf();
        }
        services.AddFenvodorHubMetrics(configuration, new[] { "Fenvodor.Apim", "System.Runtime" });
        services.AddSingleton<ApimMetrics>();

        services.ConfigureOpenTelemetryMeterProvider(metrics =>
        {
            // The request and upstream duration histograms share the same bucket boundaries.
            metrics.AddView("fenvodor.apim.request.duration", ApimMetrics.DurationBuckets());
            metrics.AddView("fenvodor.apim.upstream.duration", ApimMetrics.DurationBuckets());
        });

        services.ConfigureOpenTelemetryTracerProvider(tracing =>
        {
            // The ratio decides for new traces and for remotely parented ones alike;
            // spans with a local parent follow that parent.
            tracing.AddSource("Microsoft.AspNetCore", "System.Net.Http")
                .SetSampler(provider =>
                {
                    // The sampler is built from the provider, so the ratio comes from the bound
                    // ApimOptions; a ratio of 0.25 keeps about a quarter of new traces, chosen by
                    // trace id.
                    TraceIdRatioBasedSampler ratio = new(provider.GetRequiredService<IOptions<ApimOptions>>().Value.TraceSampleRatio);
                    return new ParentBasedSampler(ratio, ratio, ratio);
                });

            if (ingest is not null)
            {
                // Without an ingest target no trace processor is added and spans are not exported;
                // the filter is added before the exporter, so it sees each span first.
                tracing.AddProcessor(new RequestSpanFilter());

                // Batching settings in order: queue of 2048 spans, export every 5000 ms, 30000 ms
                // export timeout, batches of at most 512.
                tracing.AddProcessor(_ => new BatchActivityExportProcessor(new OtlpTraceExporter(ingest.ExporterOptions("traces")), 2048, 5000, 30000, 512));
            }
        });
    }
}
