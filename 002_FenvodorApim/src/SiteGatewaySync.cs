using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NATS.Client.Core;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;
using Fenvodor.Nats;

namespace Fenvodor.Apim;

/// <summary>
/// Keeps a site instance serving what the platform grants its site: it asks for the site's route tables over the
/// site's link, saves and serves them, keeps the certificates they ask for, and answers the calls relayed to the
/// site. It starts with the saved tables and certificates, and while the link is down it serves a table until
/// <see cref="ApimOfflineStartOptions.MaxAge"/> after the platform last confirmed it.
/// </summary>
public sealed class SiteGatewaySync(
    SiteLink link,
    INatsConnection connection,
    ServedRouteTables served,
    RouteTableFiles files,
    SiteCertificateOrders orders,
    SiteCertificateFiles certificateFiles,
    ServedCertificates certificates,
    SiteRelay relay,
    ApimInstanceState state,
    IOptions<ApimOptions> apim,
    IOptions<SiteGatewaySyncOptions> options,
    TimeProvider time,
    ILogger<SiteGatewaySync> logger)
    : BackgroundService
{
    /// <summary>The setting naming the site's enrolment, the same <see cref="ApimOptions.Enrolment"/> binds.</summary>
    const string EnrolmentSetting = ApimOptions.Section + ":Enrolment";

    /// <summary>The queue group the site's instances take relayed calls in, so one of them answers each call.</summary>
    const string RelayQueue = "fenvodor-apim";

    // Read and written by StartAsync, and after it by the sync's loop alone.
    /// <summary>The JSON of the table last taken for each gateway, so an unchanged table is neither saved nor served again.</summary>
    readonly Dictionary<string, string> _received = new(StringComparer.Ordinal);

    /// <summary>When the platform last confirmed each gateway's table; a saved one counts from its GeneratedAt.</summary>
    readonly Dictionary<string, DateTimeOffset> _confirmed = new(StringComparer.Ordinal);

    /// <summary>The chain and key of each certificate the platform sent, by hostname.</summary>
    readonly Dictionary<string, string> _platformCertificates = new(StringComparer.OrdinalIgnoreCase);

    bool? _linkUp;

    string Enrolment => apim.Value.Enrolment!;

    /// <summary>The site's enrolment, when the instance is enrolled at a site; <c>null</c> otherwise.</summary>
    public static string? EnrolmentOf(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // An empty value counts as unset, as it does for ServedRouteTables.
        return configuration[EnrolmentSetting] is { Length: > 0 } enrolment ? enrolment : null;
    }

    /// <summary>The sentence telling that the platform refused a site's request.</summary>
    /// <param name="what">What the platform was asked to do, such as "sign the certificate request of api.example.com".</param>
    public static string RefusedText(string enrolment, string what, string code, string? error) =>
        $"The platform refused to {what} for site enrolment '{enrolment}' ({code}{(error is { Length: > 0 } ? ": " + error.TrimEnd('.') : "")}).";

    /// <inheritdoc />
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // The platform's certificates and the site's tables saved earlier are served until the
        // platform is heard from.
        foreach (var certificate in certificateFiles.LoadAll())
        {
            certificates.Set(certificate);
            _platformCertificates[certificate.Hostname] = certificate.Chain + certificate.Key;
        }

        var saved = files.LoadAll();
        if (saved.Count > 0)
        {
            foreach (var (gatewayUid, table) in saved)
            {
                _received[gatewayUid] = Json(table);
                _confirmed[gatewayUid] = table.GeneratedAt;
            }

            orders.LoadSaved(saved.Values.SelectMany(table => table.Certificates ?? [])
                .Where(certificate => certificate.Fingerprint is null)
                .Select(certificate => certificate.Hostname)
                .Distinct(StringComparer.OrdinalIgnoreCase));
            served.SetAll(saved.Values.Select(orders.WithClientCertificates));

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation(
                    "The gateway serves the saved route tables of the gateways {Gateways} until the platform's copies arrive.",
                    string.Join(", ", saved.Values.Select(table => table.Gateway)));
            }

            served.Publish();
        }

        // The saved tables are in place before the base class starts ExecuteAsync.
        return base.StartAsync(cancellationToken);
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Relayed calls are answered from whatever is served, beside the sync's passes.
        var relaying = NatsLoop.RunForeverAsync(RelayAsync, RelayEnded, NatsLoop.MinimumRetry, NatsLoop.MaximumRetry, stoppingToken);

        try
        {
            // The interval counts from the end of a pass, so passes never overlap.
            while (await PassAsync(stoppingToken))
            {
                await Task.Delay(options.Value.Interval, time, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }

        await relaying;
    }

    /// <summary>Asks for the site's tables and serves them, then keeps the certificates they ask for.</summary>
    /// <returns>Whether to go on: <c>false</c> once the platform refused the site its tables.</returns>
    async Task<bool> PassAsync(CancellationToken stoppingToken)
    {
        try
        {
            SiteLinkAnswer<SiteTablesReply> answer;
            try
            {
                answer = await link.RequestAsync<SiteTablesRequest, SiteTablesReply>(SiteTablesRequest.SubjectFor(Enrolment),
                    Report(), stoppingToken);
            }
            catch (WireException ex)
            {
                // An unreadable reply is taken as no reply: the tables held stay served.
                answer = new SiteLinkAnswer<SiteTablesReply>(default, null, ex.Message, true);
            }

            if (answer.Code is { } code)
            {
                // The platform's word that the site gets no tables: nothing is served any longer.
                var refused = RefusedText(Enrolment, "send the gateway its route tables", code, answer.Error);
                state.Failed(refused);
                logger.LogCritical("{Refused} The gateway serves nothing and asks no more. Enrol the site again, then restart the gateway.", refused);
                served.StopServing();
                orders.Forget();
                return false;
            }

            var now = time.GetUtcNow();
            ReportLink(answer.Reply is not null, answer.Error);

            if (answer.Reply is { } reply)
            {
                await TakeAsync(reply, now, stoppingToken);
            }
            else
            {
                WithdrawStale(now);
            }

            await orders.KeepAsync(answer.Reply is not null, stoppingToken);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            logger.LogWarning(ex, "The sync of the site's route tables failed; the gateway tries again in {Interval} s and keeps serving what it has.",
                options.Value.Interval.TotalSeconds);
        }

        return true;
    }

    /// <summary>Serves the tables and certificates the platform sent, saving them, and drops the gateways it no longer sends.</summary>
    async Task TakeAsync(SiteTablesReply reply, DateTimeOffset now, CancellationToken stoppingToken)
    {
        var received = new Dictionary<string, RouteTable>(StringComparer.Ordinal);
        foreach (var table in reply.Tables)
        {
            // The file holding the table is named by the id, so an id that can't be a file name is
            // skipped.
            if (RouteTableFiles.IsFileName(table.GatewayUid))
            {
                received[table.GatewayUid] = table;
            }
            else
            {
                logger.LogWarning("The route table of gateway '{Gateway}' is ignored because its gateway ID cannot be a file name.", table.Gateway);
            }
        }

        // The client certificates come first, so a table is served with the ones it presents.
        var changed = new HashSet<string>(await orders.KeepClientCertificatesAsync(received, true, stoppingToken), StringComparer.Ordinal);

        foreach (var (gatewayUid, table) in received)
        {
            _confirmed[gatewayUid] = now;
            var json = Json(table);
            if (_received.GetValueOrDefault(gatewayUid) == json)
            {
                continue;
            }

            // What the platform sent is saved; the held client certificates are put in only when
            // it is served.
            _received[gatewayUid] = json;
            await files.SaveAsync(table, stoppingToken);
            changed.Add(gatewayUid);
            logger.LogInformation("The gateway received the route table of gateway '{Gateway}' at revision {Revision}.", table.Gateway, table.Revision);
        }

        foreach (var gone in served.Except(received.Keys.ToHashSet(StringComparer.Ordinal)))
        {
            // The file is deleted even when the gateway isn't served, so a start-up can't load it
            // again.
            files.Delete(gone);
            _received.Remove(gone);
            _confirmed.Remove(gone);
            changed.Add(gone);

            if (served.Remove(gone) is { } table)
            {
                logger.LogInformation("The APIM instance stops serving gateway '{Gateway}', which the platform no longer sends.", table.Gateway);
            }
        }

        served.SetAll(changed.Where(received.ContainsKey).Select(gatewayUid => orders.WithClientCertificates(received[gatewayUid])));
        await TakeCertificatesAsync(reply.Certificates ?? [], stoppingToken);

        // Published on a change, or when the platform's word makes the instance ready, so YARP isn't
        // rebuilt on every pass.
        if (changed.Count > 0 || !served.Ready)
        {
            served.PublishReceived();
        }
    }

    /// <summary>Serves and saves the certificates the platform sent, and drops those it no longer sends.</summary>
    async Task TakeCertificatesAsync(ServedCertificate[] sent, CancellationToken stoppingToken)
    {
        var hostnames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var certificate in sent)
        {
            hostnames.Add(certificate.Hostname);
            var material = certificate.Chain + certificate.Key;
            if (_platformCertificates.GetValueOrDefault(certificate.Hostname) == material)
            {
                continue;
            }

            _platformCertificates[certificate.Hostname] = material;
            certificates.Set(certificate);
            await certificateFiles.SaveAsync(certificate, stoppingToken);
        }

        foreach (var hostname in _platformCertificates.Keys.Where(hostname => !hostnames.Contains(hostname)).ToArray())
        {
            _platformCertificates.Remove(hostname);
            certificateFiles.Delete(hostname);

            // A certificate the gateway ordered itself under the same hostname stays served.
            if (!orders.Serves(hostname))
            {
                certificates.Remove(hostname);
            }
        }

        certificates.MarkRead();
    }

    /// <summary>Withdraws the tables the platform hasn't confirmed for longer than the offline start allows.</summary>
    void WithdrawStale(DateTimeOffset now)
    {
        var maxAge = apim.Value.OfflineStart.MaxAge;
        var stale = _confirmed.Where(pair => now - pair.Value > maxAge).Select(pair => pair.Key).ToArray();
        if (stale.Length == 0)
        {
            return;
        }

        var gateways = string.Join(", ", stale.Select(gatewayUid => served.Tables.GetValueOrDefault(gatewayUid)?.Gateway ?? gatewayUid));
        foreach (var gatewayUid in stale)
        {
            _confirmed.Remove(gatewayUid);
            _received.Remove(gatewayUid);
        }

        // The files stay, so the platform's copies replace them once the link is back.
        served.Withdraw(stale);
        var text = FormattableString.Invariant(
            $"The platform hasn't confirmed the route tables of the gateways {gateways} for longer than {maxAge}, so the gateway stops serving them until the site's link is back.");
        state.Failed(text);
        logger.LogWarning("{Text}", text);
    }

    /// <summary>Logs the link going down or coming back, once for each change.</summary>
    void ReportLink(bool up, string? error)
    {
        if (_linkUp == up)
        {
            return;
        }

        _linkUp = up;
        if (up)
        {
            logger.LogInformation("The gateway reaches the platform over the site's link.");
            return;
        }

        var text = $"The platform can't be reached over the site's link ({error}), so the gateway keeps serving the route tables it has, each for up to {apim.Value.OfflineStart.MaxAge} after the platform last confirmed it.";
        state.Failed(text);
        logger.LogWarning("{Text}", text);
    }

    /// <summary>The ask, with what this instance serves.</summary>
    SiteTablesRequest Report() => new(Enrolment, apim.Value.InstanceName, served.Held.ToArray(),
        certificates.Fingerprints.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => orders.Describe(new ApimInstanceCertificate(pair.Key, pair.Value)))
            .ToArray());

    async Task RelayAsync(CancellationToken stoppingToken)
    {
        var subject = GatewayRelay.SubjectFor(Enrolment);
        logger.LogDebug("The gateway takes the calls relayed to its site on {Subject}.", subject);

        await foreach (var message in connection.SubscribeAsync(subject, RelayQueue, NatsRawSerializer<byte[]>.Default, cancellationToken: stoppingToken))
        {
            // Not awaited, so calls are answered side by side; AnswerAsync reports its own failures.
            _ = Task.Run(() => relay.AnswerAsync(message, stoppingToken), CancellationToken.None);
        }
    }

    void RelayEnded(Exception? failure, TimeSpan wait) =>
        logger.LogWarning(failure, "The gateway stopped taking the calls relayed to its site; it listens again in {Backoff} ms.", wait.TotalMilliseconds);

    static string Json(RouteTable table) => JsonSerializer.Serialize(table, FenvodorJson.Lenient);
}

/// <summary>A site instance's ask for the route tables of its site's gateways, with what it serves.</summary>
/// <param name="Enrolment">The site's enrolment.</param>
/// <param name="Instance">The instance asking, by <see cref="ApimOptions.InstanceName"/>.</param>
/// <param name="Held">The tables the instance holds, with why any is refused.</param>
/// <param name="Certificates">The certificates it serves, with the dates of those it ordered itself.</param>
public sealed record SiteTablesRequest(string Enrolment, string Instance, ApimInstanceTable[] Held, ApimInstanceCertificate[] Certificates)
{
    /// <summary>Where the platform answers a site's asks: <c>fenvodor.site.{enrolment}.tables</c>.</summary>
    public static string SubjectFor(string enrolment) => $"fenvodor.site.{enrolment}.tables";
}

/// <summary>The platform's answer to <see cref="SiteTablesRequest"/>.</summary>
/// <param name="Tables">Every table the site serves; a gateway left out is no longer served.</param>
/// <param name="Certificates">The certificates the platform holds for the tables' hostnames.</param>
public sealed record SiteTablesReply(RouteTable[] Tables, ServedCertificate[]? Certificates);
