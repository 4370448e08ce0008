using System;
using System.Threading;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Fenvodor.Nats.Telemetry;

namespace Fenvodor.Apim;

/// <summary>
///     The gateway's running as a Windows service. Everything the host's own Windows lifetime provides
///     stands; it also starts collecting the site's health and resources once the service is running,
///     and reports the process's exit code when the service stops.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class GatewayServiceLifetime
    : WindowsServiceLifetime, Microsoft.Extensions.Hosting.IHostLifetime
{
    private readonly SiteIngest _ingest;
    private readonly ILogger<SiteCollector> _collectorLogger;

    public GatewayServiceLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> hostOptions,
        IOptions<WindowsServiceLifetimeOptions> serviceOptions,
        SiteIngest ingest)
        : base(environment, applicationLifetime, loggerFactory, hostOptions, serviceOptions)
    {
        ArgumentNullException.ThrowIfNull(ingest);
        _ingest = ingest;
        // The collector logs under its own category, not the lifetime's.
        _collectorLogger = loggerFactory.CreateLogger<SiteCollector>();
    }

    /// <summary>
    ///     Waits for the service to start, as always, and then begins collecting the site's health and
    ///     resources.
    /// </summary>
    async Task Microsoft.Extensions.Hosting.IHostLifetime.WaitForStartAsync(CancellationToken cancellationToken)
    {
        // Collection starts only once the base wait returns; if that wait is canceled or throws,
        // nothing is collected. The class re-lists IHostLifetime so this explicit method is the
        // one callers reach through the interface.
        await base.WaitForStartAsync(cancellationToken).ConfigureAwait(false);
        await _ingest.Collector.StartAsync(_collectorLogger).ConfigureAwait(false);
    }

    protected override void OnStop()
    {
        // ExitCode is read here at stop time, so a code the process settles on afterwards is not
        // the one reported.
        base.OnStop();

        // The exit code the process settled on is the one reported to the service control manager.
        base.ExitCode = Environment.ExitCode;
    }
}
