using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NATS.Client.Core;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// Sends this instance's status on a NATS subject at least every <see cref="Interval"/>, and at once when the route tables it serves
/// or the certificates it holds change.
/// </summary>
public sealed class ApimInstanceStatusReporter : BackgroundService
{
    /// <summary>
    /// The longest time between two of this instance's statuses.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The longest one send may run before it is given up.
    /// </summary>
    private static readonly TimeSpan s_sendBudget = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Holds at most one pending change signal and drops further writes, so any number of changes
    /// during a send lead to one more send, not one each.
    /// </summary>
    private readonly Channel<bool> _changed = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropWrite
        });

    private readonly INatsConnection _connection;
    private readonly ServedRouteTables _tables;
    private readonly ServedCertificates _certificates;
    private readonly ApimInstanceState _state;
    private readonly IServer _server;
    private readonly IOptions<ApimOptions> _options;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<ApimInstanceStatusReporter> _logger;

    public ApimInstanceStatusReporter(
        INatsConnection connection,
        ServedRouteTables tables,
        ServedCertificates certificates,
        ApimInstanceState state,
        IServer server,
        IOptions<ApimOptions> options,
        IHostApplicationLifetime lifetime,
        ILogger<ApimInstanceStatusReporter> logger)
    {
        _connection = connection;
        _tables = tables;
        _certificates = certificates;
        _state = state;
        _server = server;
        _options = options;
        _lifetime = lifetime;
        _logger = logger;
    }

    /// <summary>
    /// Builds the status from its inputs alone. Each key of withoutCaller is an entrance name: with
    /// {public: 3, internal: 2}, both entrances report CallerAddressKnown false and TotalActivity
    /// is 5.
    /// </summary>
    public static ApimInstanceStatus StatusOf(
        ServedRouteTables tables,
        ServedCertificates certificates,
        ApimInstanceState state,
        IServer server,
        ApimOptions options,
        IReadOnlyDictionary<string, long> withoutCaller)
    {
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(certificates);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(withoutCaller);

        // An entrance that counted calls without a caller address is marked as not knowing its callers' addresses.
        var entrances = Entrances(server, options)
            .Select(entrance => entrance with { CallerAddressKnown = !withoutCaller.ContainsKey(entrance.Name) })
            .ToArray();
        // Read once so the description and its time come from the same error.
        var lastError = state.LastError;

        // Certificates are ordered by name, ignoring case, so an unchanged set is listed the same
        // way in every status.
        return new ApimInstanceStatus(
            Product: FenvodorVersion.Product,
            Entrances: entrances,
            Held: tables.Held.ToArray(),
            Certificates: certificates.Fingerprints
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => new ApimInstanceCertificate(pair.Key, pair.Value))
                .ToArray(),
            LastError: lastError?.Description,
            LastErrorAt: lastError?.OccurredAt,
            CountingAlone: state.CountingAlone,
            TotalActivity: withoutCaller.Values.Sum(),
            BuildTime: FenvodorVersion.BuildTime);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscribed before waiting for the host and the certificates, so a change during that
        // wait still leaves its signal.
        _tables.Published += OnChanged;
        _certificates.Changed += OnChanged;

        try
        {
            var subject = ApimInstanceStatus.SubjectFor(_options.Value.InstanceId);

            await WhenStartedAsync(stoppingToken);
            await _certificates.Read.WaitAsync(stoppingToken);

            // A change raised before the first send is covered by it. After that, the next send comes at once on a change,
            // otherwise when the interval elapses.
            bool raced;
            // Without this read, the early signal would wake the loop at once and send the same
            // status twice.
            _changed.Reader.TryRead(out raced);

            while (!stoppingToken.IsCancellationRequested)
            {
                await SendAsync(subject, stoppingToken);

                // A new timer each round means the interval counts from the end of each send. With
                // the 5 s budget, two sends start at most about 35 s apart.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                wait.CancelAfter(Interval);

                try
                {
                    await _changed.Reader.ReadAsync(wait.Token);
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // The interval elapsed.
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            _tables.Published -= OnChanged;
            _certificates.Changed -= OnChanged;
        }
    }

    /// <summary>
    /// The first send waits until the host has started, so every entrance is listening.
    /// </summary>
    private async Task WhenStartedAsync(CancellationToken stoppingToken)
    {
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // If the host has already started, Register runs the callback at once, so this never waits
        // for an event that has passed.
        using var registration = _lifetime.ApplicationStarted.Register(() => started.TrySetResult());

        await started.Task.WaitAsync(stoppingToken);
    }

    internal async Task SendAsync(string subject, CancellationToken stoppingToken)
    {
        // Takes what each entrance counted from the calls made without a caller address. The count is put back whole if the
        // send does not complete, so that nothing is dropped because a send failed.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        bounded.CancelAfter(s_sendBudget);

        var withoutCaller = _state.TakeWithoutCaller();

        try
        {
            await _connection.PublishAsync(subject, StatusOf(_tables, _certificates, _state, _server, _options.Value, withoutCaller), cancellationToken: bounded.Token);
        }
        catch (Exception exception) when ((exception is NatsException or OperationCanceledException) && !stoppingToken.IsCancellationRequested)
        {
            // Restored only for a NATS error or an elapsed budget while the host keeps running. On
            // shutdown the exception goes on to ExecuteAsync.
            _state.KeepWithoutCaller(withoutCaller);

            _logger.LogDebug(exception, "This APIM instance's status could not be sent on {Subject}; it sends the next one within {Interval} s.", subject, Interval.TotalSeconds);
        }
    }

    private static IEnumerable<ApimInstanceEntrance> Entrances(IServer server, ApimOptions settings)
    {
        if (settings.Entrances is { Length: > 0 } entrances)
        {
            return entrances.Select(entrance => new ApimInstanceEntrance(entrance.Name, entrance.Url, true));
        }

        // Without the addresses feature no entrance is reported. Ordinal sorting keeps the list in
        // the same order each time.
        var addresses = server.Features.Get<IServerAddressesFeature>()?.Addresses ?? new List<string>();

        return addresses.Order(StringComparer.Ordinal).Select(address => new ApimInstanceEntrance(settings.DefaultEntrance, address, true));
    }

    private void OnChanged()
    {
        _changed.Writer.TryWrite(true);
    }
}
