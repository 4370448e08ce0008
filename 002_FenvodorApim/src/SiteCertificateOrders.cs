/*
 * Keeps the gateway's own TLS certificates and the client certificates it presents upstream. It
 * works out from the served route tables which hostnames need a certificate, asks the platform
 * over the site's link to sign a pending request, and orders from an ACME authority itself when
 * the platform names one to order from. Held state lives in two concurrent dictionaries that are
 * mirrored to owner-only JSON files, and every change goes through Update or SaveClient so memory
 * and disk move together. A chain is served only after its leaf is checked against the pending
 * key. Forget sets a flag that stops all later saving and serving.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Fenvodor.Acme;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;
using Fenvodor.Nats;

namespace Fenvodor.Apim;

/// <summary>The certificates this gateway serves of its own, with the certificate authority it orders them from.</summary>
/// <remarks>
///     <para>
///         The keys and chains are kept as files in the route table directory. With the site's link up the platform
///         is asked to sign the pending request; without it, or when the platform names an authority to order from,
///         the gateway orders from the authority itself with the installation's account.
///     </para>
///     <para>
///         The authority's check is answered with a DNS record the platform writes over the link, or with a TLS
///         check this gateway responds to itself.
///     </para>
/// </remarks>
public sealed class SiteCertificateOrders
{
    /// <summary>
    /// File names are a prefix, the encoded lowercase name and the suffix, so certificate, account
    /// and client files can share the route table directory and still be told apart.
    /// </summary>
    const string CertificatePrefix = "sitecert-";
    const string AccountPrefix = "acmeaccount-";
    const string FileSuffix = ".json";
    /// <summary>
    /// The state written when a chain is promoted. The other states set here are "waiting",
    /// "failing" and "refused", or whatever state the platform's reply carries.
    /// </summary>
    const string Issued = "issued";
    /// <summary>
    /// ACME challenge types looked up in an authorization's offers. DNS is tried first when the
    /// link is up, and TLS is the fallback.
    /// </summary>
    const string TlsAlpn = "tls-alpn-01";
    const string Dns01 = "dns-01";

    /// <summary>
    /// Orders and authorizations are polled once a second for at most five minutes. The DNS
    /// record's visibility is polled every five seconds for at most ten minutes.
    /// </summary>
    static readonly TimeSpan s_orderTimeout = TimeSpan.FromMinutes(5);
    static readonly TimeSpan s_poll = TimeSpan.FromSeconds(1);
    static readonly TimeSpan s_dnsTimeout = TimeSpan.FromMinutes(10);
    static readonly TimeSpan s_dnsPoll = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The usual wait before a failed order or client request is tried again. The ceiling is passed
    /// to AcmeRetry.Named together with the current time.
    /// </summary>
    static readonly TimeSpan s_retry = TimeSpan.FromMinutes(5);
    static readonly TimeSpan s_retryCeiling = TimeSpan.FromHours(12);
    const string ClientPrefix = "clientcert-";

    readonly SiteLink _link;
    readonly ServedRouteTables _served;
    readonly ServedCertificates _certificates;
    readonly AcmeChallenges _challenges;
    readonly RouteTableFiles _files;
    readonly ApimInstanceState _state;
    readonly IOptions<ApimOptions> _options;
    readonly TimeProvider _time;
    readonly ILogger<SiteCertificateOrders> _logger;
    /// <summary>
    /// Hostnames are matched without regard to case. Client certificates are keyed by
    /// "environment.project.api" and matched exactly.
    /// </summary>
    readonly ConcurrentDictionary<string, SiteCertificateFile> _held;
    readonly ConcurrentDictionary<string, SiteClientCertificateFile> _clients;
    /// <summary>
    /// Volatile so that a Forget on one thread is seen by a keeping loop or a Save running on
    /// another.
    /// </summary>
    volatile bool _forgotten;

    /// <summary>
    /// Every request sent over the link builds its subject from this enrolment.
    /// </summary>
    string Enrolment => _options.Value.Enrolment;

    /// <summary>
    ///     Creates the orders. <see cref="RouteTableFiles"/> names the directory the files are kept in.
    /// </summary>
    public SiteCertificateOrders(SiteLink link, ServedRouteTables served, ServedCertificates certificates,
        AcmeChallenges challenges, RouteTableFiles files, ApimInstanceState state,
        IOptions<ApimOptions> options, TimeProvider time, ILogger<SiteCertificateOrders> logger)
    {
        _link = link;
        _served = served;
        _certificates = certificates;
        _challenges = challenges;
        _files = files;
        _state = state;
        _options = options;
        _time = time;
        _logger = logger;
        _held = new ConcurrentDictionary<string, SiteCertificateFile>(StringComparer.OrdinalIgnoreCase);
        _clients = new ConcurrentDictionary<string, SiteClientCertificateFile>(StringComparer.Ordinal);
    }

    /// <summary>Whether this gateway serves the certificate it holds of <paramref name="hostname"/>.</summary>
    public bool Serves(string hostname)
    {
        // True only when a fingerprint is held and the certificate currently served for the
        // hostname has that same fingerprint. A platform certificate served under the same name
        // therefore gives false.
        return _held.TryGetValue(hostname, out var held) && held.Fingerprint is { } fingerprint
               && string.Equals(_certificates.Fingerprints.GetValueOrDefault(hostname), fingerprint,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>What's reported of this gateway's own serving for the certificate the platform granted.</summary>
    public ApimInstanceCertificate Describe(ApimInstanceCertificate served)
    {
        ArgumentNullException.ThrowIfNull(served);
        // The platform's description passes through unchanged unless the gateway holds a
        // certificate with the granted fingerprint. In that case the gateway's own NotAfter and
        // RenewFrom replace the platform's.
        return !_held.TryGetValue(served.Hostname, out var held)
                   || !string.Equals(held.Fingerprint, served.Fingerprint, StringComparison.OrdinalIgnoreCase)
            ? served
            : served with { NotAfter = held.NotAfter, RenewFrom = held.RenewFrom };
    }

    /// <summary>Serves the certificates kept in the file store, so the gateway keeps serving before it hears from the platform.</summary>
    /// <param name="hostnames">The hostnames kept offline.</param>
    public void LoadSaved(IEnumerable<string> hostnames)
    {
        ArgumentNullException.ThrowIfNull(hostnames);
        foreach (var hostname in hostnames)
        {
            // Load gives null for a missing file, an unreadable file or a name that can't be
            // encoded, and such hostnames are skipped.
            if (Load(hostname) is not { } held)
            {
                continue;
            }

            _held[hostname] = held;
            // Serve needs both a chain and a key, so a saved record holding only a pending key is
            // kept in memory but not served.
            Serve(held);
        }
    }

    /// <summary>Forgets what's held and stops saving.</summary>
    /// <remarks>Nothing is deleted.</remarks>
    public void Forget()
    {
        // Set before anything is cleared so that concurrent Save and Serve calls stop at once.
        // Certificates already in the served set are not removed here.
        _forgotten = true;
        foreach (var hostname in _held.Keys)
        {
            // Removes any TLS challenge answer still registered for a held hostname.
            _challenges.Remove(hostname);
        }

        _held.Clear();
        _clients.Clear();
    }

    /// <summary>The routing data with the client certificates this gateway holds in place of the issued ones it presents.</summary>
    /// <param name="table">The copy the platform granted.</param>
    public RouteTable WithClientCertificates(RouteTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // A version "presents" when it names an issued client certificate that has no value. If no
        // version presents, the table is returned as it is. Otherwise a version is rewritten only
        // when a client certificate is held for its API with both chain and key and a subject
        // equal to the version's Name. Its value then becomes the chain PEM followed by the key
        // PEM.
        return !table.Apis.Any(api => api.Versions.Any(Presents))
            ? table
            : table with
          {
              Apis = table.Apis.Select(api => api with
              {
                  Versions = api.Versions.Select(version => !Presents(version)
                                                 || ClientOf(table.EnvironmentUid, api.ProjectUid, api.Uid) is not
                                                     { Chain: { } chain, Key: { } key } client
                                                 || client.Subject != version.Connection!.ClientCertificate!.Name
                                                     ? version
                                                     : version with
                                                     {
                                                         Connection = version.Connection with
                                                         {
                                                             ClientCertificate =
                                                                 ClientCertificateSource.FromValue(chain + key)
                                                         }
                                                     }).ToArray()
              }).ToArray()
          };
    }

    /// <summary>Keeps client certificates this gateway presents to its APIs' upstreams themselves.</summary>
    /// <remarks>
    ///     With the site's link up, the platform is asked to sign a new key's request for every issued client
    ///     certificate the gateway doesn't hold yet or that is due for renewal. A request that isn't answered is
    ///     asked again after five minutes. The result is the gateways whose routing changed.
    /// </remarks>
    public async Task<IReadOnlyList<string>> KeepClientCertificatesAsync(
        IReadOnlyDictionary<string, RouteTable> tables,
        bool linkUp,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tables);
        var changed = new List<string>();
        // Client certificates are only ever signed by the platform, so nothing happens with the
        // link down or after Forget.
        if (!linkUp || _forgotten)
        {
            return changed;
        }

        var now = _time.GetUtcNow();
        // Gateways are visited in ordinal order so that each pass sends its requests in a stable
        // sequence.
        foreach (var (gatewayUid, table) in tables.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            foreach (var api in table.Apis)
            {
                // The subject comes from the first version of the API that presents an issued
                // certificate. Other versions of the same API share that one held certificate.
                var subject = api.Versions.Select(version => version.Connection?.ClientCertificate)
                    .FirstOrDefault(certificate => certificate is { Issued: true, Value: null, Name: not null })?.Name;
                if (subject is null)
                {
                    continue;
                }

                var held = ClientOf(table.EnvironmentUid, api.ProjectUid, api.Uid);
                // No request is sent while a chain is held for the same subject and its renewal
                // time is still ahead. A changed subject causes a new request straight away.
                if (held?.Chain is not null && held.Subject == subject && held.RenewFrom is { } renewFrom
                                            && renewFrom > now)
                {
                    continue;
                }

                // A recorded retry time that is still ahead suppresses the request. It is set
                // below whenever the platform fails to answer with a chain.
                if (held?.NextAttempt is { } next && next > now)
                {
                    continue;
                }

                // A fresh P-256 key is made for each attempt and disposed at the end of the
                // iteration. Its private half is exported only on success, so a failed attempt
                // leaves no key behind.
                using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                var request = new CertificateRequest(new X500DistinguishedName("CN=" + subject), key,
                    HashAlgorithmName.SHA256).CreateSigningRequestPem();
                var answered = await _link.RequestAsync<GatewayClientCertificateOrderRequest,
                    GatewayCertificateOrderReply>(GatewayClientCertificateOrderRequest.SubjectFor(Enrolment),
                    new GatewayClientCertificateOrderRequest(gatewayUid, api.ProjectUid, api.Uid, request),
                    cancellationToken);
                if (answered.Reply is not { Chain: { } chain })
                {
                    // A null code means either the link couldn't reach the platform, in which case
                    // the error is quoted, or the platform replied without a chain, in which case
                    // its sentence is quoted. A code means the platform refused.
                    var why = answered.Code is null
                                  ? $"The client certificate '{subject}' of API '{api.Project}/{api.Name}' wasn't "
                                    + $"issued to the gateway: {(answered.Reply?.Sentence ?? "the platform couldn't "
                                        + "be reached over the site's link ("
                                        + answered.Error + ")").TrimEnd('.')}."
                                  : ClientRefused(Enrolment, subject, api.Project + "/" + api.Name, answered.Code,
                                      answered.Error);
                    _logger.LogWarning("{Why} The gateway asks again from {Next:HH:mm} UTC.", why, now + s_retry);
                    // On failure an existing record keeps its chain and key and only gains a retry
                    // time, so the certificate already presented stays in use. A first failure
                    // saves a record with no chain.
                    SaveClient((held ?? new SiteClientCertificateFile(table.EnvironmentUid, api.ProjectUid, api.Uid,
                            subject, null, null, null, null)) with
                    {
                        NextAttempt = now + s_retry
                    });
                    continue;
                }

                var parsed = X509Certificate2.CreateFromPem(chain);
                try
                {
                    // A successful record clears the retry time. Renewal comes from the platform's
                    // RenewFrom, or otherwise from the middle of the certificate's life, so a
                    // 90-day certificate is renewed from day 45.
                    SaveClient(new SiteClientCertificateFile(table.EnvironmentUid, api.ProjectUid, api.Uid, subject,
                        chain, key.ExportPkcs8PrivateKeyPem() + "\n", answered.Reply.RenewFrom ?? Half(parsed), null));
                    _logger.LogInformation("The gateway presents its own client certificate '{Subject}' to the "
                                           + "upstream of API '{Project}/{Api}', valid until {NotAfter:yyyy-MM-dd}.",
                        subject, api.Project, api.Name, parsed.NotAfter.ToUniversalTime());
                    changed.Add(gatewayUid);
                }
                finally
                {
                    parsed.Dispose();
                }
            }
        }

        // A gateway with several changed APIs is reported once.
        return changed.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>Keeps ordering the certificates the served routing asks for, and drops those it no longer asks for.</summary>
    /// <param name="linkUp">Whether the platform is reachable over the site's link.</param>
    /// <param name="cancellationToken">When to stop.</param>
    /// <remarks>
    ///     A hostname is wanted when an entrance is served over HTTPS and a route table lists it without a
    ///     certificate of the platform's own. A failed order is recorded against the hostname and tried again later.
    /// </remarks>
    public async Task KeepAsync(bool linkUp, CancellationToken cancellationToken)
    {
        // Certificates are ordered only when some entrance serves HTTPS. Without one, nothing is
        // wanted and everything held is dropped below. Hostnames are grouped in lowercase, keeping
        // the latest renewal request any table made, and a held hostname is wanted whatever its case.
        var wanted = (_options.Value.Entrances ?? []).Any(entrance =>
                         entrance.Url.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
                         ? _served.Tables.Values.SelectMany(table => table.Certificates ?? [])
                             .Where(hostname => hostname.Fingerprint is null && Orderable(hostname.Hostname))
                             .GroupBy(hostname => hostname.Hostname.ToLowerInvariant())
                             .ToDictionary(group => group.Key, group => group.Max(hostname => hostname.RenewalAskedAt),
                                 StringComparer.OrdinalIgnoreCase)
                         : new Dictionary<string, DateTimeOffset?>();
        // Any held hostname no longer wanted is dropped, and with no HTTPS entrance that is every
        // held hostname. A hostname is wanted only when some table lists it without a platform
        // fingerprint.
        foreach (var hostname in _held.Keys.Where(hostname => !wanted.ContainsKey(hostname)))
        {
            Drop(hostname);
        }

        // linkUp is carried from one hostname to the next, so once the link proves unreachable the
        // rest of this pass stops asking the platform.
        foreach (var (hostname, askedAt) in wanted.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            try
            {
                linkUp = await KeepAsync(hostname, askedAt, linkUp, cancellationToken);
            }
            catch (SiteOrderException ex)
            {
                // An order-level failure waits the fixed five minutes and is marked "waiting".
                var now = _time.GetUtcNow();
                WarnWhenLate(_held.GetValueOrDefault(hostname), now);
                Update(hostname, held => held with { State = "waiting", Sentence = ex.Message, NextAttempt = now + s_retry });
                _logger.LogWarning("The gateway asks again from {Next:HH:mm} UTC. {Text}", now + s_retry,
                    ex.Message);
            }
            catch (Exception ex) when (ex is AcmeException or WireException or ApimTrustException
                                           or HttpRequestException or InvalidOperationException)
            {
                // Other known failures are marked "failing" and wait until the time NextAttempt
                // picks. Exception types not listed here end the whole pass.
                var now = _time.GetUtcNow();
                WarnWhenLate(_held.GetValueOrDefault(hostname), now);
                var again = NextAttempt(ex, now);
                Update(hostname, held => held with { State = "failing", Sentence = ex.Message, NextAttempt = again });
                _logger.LogWarning("The gateway couldn't order the certificate of {Hostname}, so it asks again from {Next:HH:mm} UTC, with the platform's certificate served meanwhile: {Text}",
                    hostname, again, ex.Message);
            }
        }
    }

    /// <summary>When a failed order is tried again: the time the authority named, or after the usual wait.</summary>
    internal static DateTimeOffset NextAttempt(Exception failure, DateTimeOffset now)
    {
        // When the authority names no retry time, Named gives null and the usual wait applies, so
        // a failure at 10:00 is tried again from 10:05.
        return AcmeRetry.Named(failure, now, now + s_retryCeiling) ?? now + s_retry;
    }

    /// <returns>Whether the site's link is still up.</returns>
    async Task<bool> KeepAsync(string hostname, DateTimeOffset? renewalAskedAt, bool linkUp, CancellationToken cancellationToken)
    {
        // The record is taken from memory, then from its file, and otherwise started as a new
        // record that is already marked reported and carries the platform's renewal request.
        var held = _held.GetValueOrDefault(hostname) ?? Load(hostname)
                                    ?? new SiteCertificateFile(hostname, null, null, null, null, null, null, null,
                                        true, null, null, null, null, null, null, null, renewalAskedAt);
        _held[hostname] = held;
        // A saved chain is served before any ordering, so a restart keeps serving it.
        Serve(held);
        var now = _time.GetUtcNow();
        WarnWhenLate(held, now);
        // Only a renewal request newer than the one recorded counts. For example, with 09:00
        // recorded, a table asking at 10:00 clears RenewFrom and NextAttempt so the checks below
        // don't skip the order, and a second 10:00 request changes nothing.
        if (renewalAskedAt is { } asked && (held.RenewalAskedAt is not { } afterwards || asked > afterwards))
        {
            held = Update(hostname, current => current with
            {
                NextAttempt = null,
                RenewFrom = null,
                RenewalAskedAt = asked
            });
            _logger.LogInformation("The platform asked for the certificate of {Hostname} again at {Asked:yyyy-MM-dd HH:mm} UTC, so the gateway asks for it now.",
                hostname, asked);
        }

        // A chain obtained while the platform couldn't be told about it is offered to the platform
        // now, together with its request.
        if (linkUp && held is { Reported: false, Chain: { } chain, Request: { } request })
        {
            var offered = await _link.RequestAsync<GatewayCertificateOrderRequest, GatewayCertificateOrderReply>(
                GatewayCertificateOrderRequest.SubjectFor(Enrolment),
                new GatewayCertificateOrderRequest(hostname, request, chain), cancellationToken);
            // An unreachable platform turns the link off for the rest of this pass.
            linkUp = !offered.Unreachable;
            // Marked as reported only when the platform answered or refused, so an unanswered
            // offer is made again on the next pass.
            if (offered.Reply is not null || offered.Code is not null)
            {
                held = Update(hostname, current => current with { Reported = true });
            }
        }

        // Nothing is ordered while a held chain's renewal time lies ahead.
        if (held.Chain is not null && held.RenewFrom is { } half && half > now)
        {
            return linkUp;
        }

        // The retry time recorded after a failure also holds ordering back.
        if (held.NextAttempt is { } next && next > now)
        {
            return linkUp;
        }

        // An existing pending key and request are reused, so repeated attempts and restarts keep
        // asking with the same key.
        held = Pending(held);
        if (linkUp)
        {
            var answered = await _link.RequestAsync<GatewayCertificateOrderRequest, GatewayCertificateOrderReply>(
                GatewayCertificateOrderRequest.SubjectFor(Enrolment),
                new GatewayCertificateOrderRequest(hostname, held.PendingRequest), cancellationToken);
            // A refusal is retried in five minutes, and the gateway does not order for itself in
            // that case.
            if (answered.Code is not null)
            {
                var refused = OrderRefused(Enrolment, hostname, answered.Code, answered.Error);
                Update(hostname, current => current with
                {
                    State = "refused",
                    Sentence = refused,
                    NextAttempt = now + s_retry
                });
                _logger.LogWarning("{Refused} The gateway asks again from {Next:HH:mm} UTC.", refused, now + s_retry);
                return true;
            }

            // The platform's reply overrides the recorded state, its sentence and its retry time,
            // and names any authority to order from.
            if (answered.Reply is { } reply)
            {
                held = Update(hostname, current => current with
                {
                    OrderAt = reply.OrderAt,
                    State = reply.State,
                    Sentence = reply.Sentence,
                    NextAttempt = reply.NextAttempt
                });
                // A chain signed by the platform is promoted as already reported.
                if (reply.Chain is { } served)
                {
                    Promote(hostname, served, reply.RenewFrom, true);
                    return true;
                }

                // With no authority named, the platform handles the order and the gateway waits
                // for a later pass.
                if (reply.OrderAt is null)
                {
                    return true;
                }
            }
            else
            {
                // Neither a reply nor a code counts as the link being down, and the gateway may
                // then fall back to an authority saved from an earlier reply.
                linkUp = false;
            }
        }

        // Without an authority, either from this reply or one saved earlier, nothing is ordered.
        if (held.OrderAt is { } authority)
        {
            await OrderItselfAsync(hostname, authority, linkUp, cancellationToken);
        }

        return linkUp;
    }

    /// <summary>Asks the authority itself, answering its challenge directly.</summary>
    async Task OrderItselfAsync(string hostname, SiteAuthority authority, bool linkUp, CancellationToken cancellationToken)
    {
        // The account comes first, because every ACME request is signed with its key and its URL.
        var account = await AccountAsync(authority, linkUp, cancellationToken);
        // By this point the record holds the pending request that Pending made.
        var held = _held[hostname];
        using var http = Client(authority);
        var key = ECDsa.Create();
        key.ImportFromPem(account.Key);
        using var client = new AcmeClient(http, new Uri(authority.Directory), key, account.Url);
        var directory = await client.DirectoryAsync(cancellationToken);
        using X509Certificate2? current = held.Chain is { } issued ? X509Certificate2.CreateFromPem(issued) : null;
        var certificate = current is not null && directory.RenewalInfo is not null
                              ? AcmeCertificates.CertificateId(current)
                              : null;
        var order = await client.NewOrderAsync(new[] { hostname }, certificate, cancellationToken);
        _logger.LogInformation("The gateway ordered the certificate of {Hostname} from certificate authority '{Authority}' itself.",
            hostname, authority.Name);
        // Authorizations that are already valid are reused, and only the others are proven.
        foreach (var authorizationUrl in order.Authorizations)
        {
            var authorization = await client.AuthorizationAsync(authorizationUrl, cancellationToken);
            if (authorization.Status != "valid")
            {
                await ProveAsync(client, authorization, hostname, linkUp, cancellationToken);
            }
        }

        // The order is finalized only once it reaches "ready". Der turns the pending PEM request
        // into the DER bytes the authority takes.
        order = await UntilAsync(() => client.OrderAsync(order.Url, cancellationToken),
            current => current.Status is not ("pending" or "processing"), hostname, cancellationToken);
        if (order.Status == "ready")
        {
            order = await client.FinalizeAsync(order, Der(held.PendingRequest!), cancellationToken);
        }

        // This second wait also passes over "ready", until the order is valid or has failed.
        order = await UntilAsync(() => client.OrderAsync(order.Url, cancellationToken),
            current => current.Status is not ("pending" or "processing" or "ready"), hostname, cancellationToken);
        if (order.Certificate is not { } location)
        {
            throw new SiteOrderException(
                $"Certificate authority '{authority.Name}' did not issue a certificate for {hostname}: {order.Error ?? "the order is " + order.Status}.");
        }

        var chain = await client.CertificateAsync(location, cancellationToken);
        // When the authority comes with its own CA certificates, the returned chain has to end at
        // one of them.
        if (authority.Trust.Length > 0 && !AcmeTrust.EndsAt(chain, authority.Trust))
        {
            throw new SiteOrderException(
                $"Certificate authority '{authority.Name}' returned a chain for {hostname} that doesn't end at its CA certificate, so it isn't served.");
        }

        // Renewal is left to Promote, which picks halfway through the certificate's life. The
        // certificate is marked unreported, so a later pass reports it if the link is down now.
        Promote(hostname, chain, null, false);
        if (linkUp)
        {
            await _link.RequestAsync<GatewayCertificateOrderRequest, GatewayCertificateOrderReply>(
                GatewayCertificateOrderRequest.SubjectFor(Enrolment),
                new GatewayCertificateOrderRequest(hostname, _held[hostname].Request, chain), cancellationToken);
            // Marked as reported once the request has been sent, whatever the platform replied.
            Update(hostname, current => current with { Reported = true });
        }
    }

    /// <summary>Responds to the challenge the authority asked, where it can be answered from here.</summary>
    /// <remarks>
    ///     With a link and a DNS challenge on offer, the platform is asked to write the record, and the authority is
    ///     asked to check once the platform sees it; the record is removed afterwards. Otherwise this gateway
    ///     answers the TLS challenge itself.
    /// </remarks>
    async Task ProveAsync(AcmeClient client, AcmeAuthorization authorization, string hostname, bool linkUp, CancellationToken cancellationToken)
    {
        if (linkUp && authorization.Offer(Dns01) is { } challenge)
        {
            // The record value is derived from the challenge token's key authorization, and the
            // same request object is reused for polling and cleanup.
            var value = AcmeJws.DnsValue(client.KeyAuthorization(challenge.Token));
            var record = new GatewayDnsChallengeRequest(hostname, value);
            var present = await _link.RequestAsync<GatewayDnsChallengeRequest, GatewayDnsChallengeReply>(
                GatewayDnsChallengeRequest.PresentSubjectFor(Enrolment), record, cancellationToken);
            // A missing reply means the platform doesn't write the record, and the TLS check is
            // tried below.
            if (present.Reply is { } pending)
            {
                try
                {
                    var deadline = _time.GetUtcNow() + s_dnsTimeout;
                    // The platform is asked again until it reports the record as visible, for at
                    // most ten minutes.
                    while (!pending.Seen)
                    {
                        if (_time.GetUtcNow() >= deadline)
                        {
                            throw new SiteOrderException(hostname + ": " + pending.Sentence
                                                                        + ", so the authority was not asked to check it.");
                        }

                        await Task.Delay(s_dnsPoll, _time, cancellationToken);
                        var again = await _link.RequestAsync<GatewayDnsChallengeRequest, GatewayDnsChallengeReply>(
                            GatewayDnsChallengeRequest.PresentSubjectFor(Enrolment), record, cancellationToken);
                        pending = again.Reply
                                  ?? throw new SiteOrderException(
                                      $"{hostname}: the platform stopped responding while it wrote the challenge record: {again.Code} {again.Error}");
                    }

                    // The authority is asked to check only once the record is seen.
                    await client.RespondAsync(challenge.Url, cancellationToken);
                    await SettledAsync(client, authorization, hostname, cancellationToken);
                }
                finally
                {
                    // Cleanup runs without the caller's token, so the record is still removed
                    // after a cancellation or a failure.
                    await _link.RequestAsync<GatewayDnsChallengeRequest, GatewayDnsChallengeReply>(
                        GatewayDnsChallengeRequest.CleanupSubjectFor(Enrolment), record, CancellationToken.None);
                }

                return;
            }

            _logger.LogInformation("The platform writes no DNS record for {Hostname} ({Code} {Error}), so the gateway responds to the authority's check over TLS itself.",
                hostname, present.Code, present.Error);
        }

        // With neither a DNS record nor a TLS check available, the order can't go on.
        if (authorization.Offer(TlsAlpn) is not { } answered)
        {
            throw new SiteOrderException(
                "The certificate authority offers no check of " + hostname
                + " that this gateway can respond to: it offers no TLS check, and the platform writes no DNS record for it.");
        }

        var now = _time.GetUtcNow();
        // The challenge certificate is built from the key authorization and registered with the
        // challenges under the hostname. The finally block removes it whether or not the check
        // succeeds.
        var (certificate, key) = AcmeCertificates.TlsAlpnChallenge(hostname, client.KeyAuthorization(answered.Token), now);
        _challenges.Set(hostname, new AcmeChallenge(hostname, certificate, key, answered.Token,
            new CertificateClaim(Enrolment, now)));
        try
        {
            await client.RespondAsync(answered.Url, cancellationToken);
            await SettledAsync(client, authorization, hostname, cancellationToken);
        }
        finally
        {
            _challenges.Remove(hostname);
        }
    }

    /// <summary>The installation's account at the authority: kept, asked of the platform where there's a link, or registered anew.</summary>
    async Task<SiteAccountFile> AccountAsync(SiteAuthority authority, bool linkUp, CancellationToken cancellationToken)
    {
        // Accounts are kept per authority name, and a saved one is always used first.
        if (LoadAccount(authority.Name) is { } held)
        {
            return held;
        }

        if (linkUp)
        {
            var answered = await _link.RequestAsync<GatewayAcmeAccountRequest, GatewayAcmeAccountReply>(
                GatewayAcmeAccountRequest.SubjectFor(Enrolment), new GatewayAcmeAccountRequest(authority.Name),
                cancellationToken);
            // An account handed over by the platform is saved, so later orders don't ask for it
            // again.
            if (answered.Reply is { Key: not null, Url: not null } reply)
            {
                return SaveAccount(new SiteAccountFile(authority.Name, authority.Directory, reply.Key, reply.Url));
            }

            // A refusal stops the order. An unreachable platform, or a reply lacking a key or a
            // URL, falls through to registering a new account.
            if (answered.Code is not null)
            {
                throw new SiteOrderException(AccountRefused(Enrolment, authority.Name, answered.Code, answered.Error));
            }
        }

        using var http = Client(authority);
        // The account key is P-256, the only curve the ACME signing uses; registering agrees to
        // the authority's terms.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var client = new AcmeClient(http, new Uri(authority.Directory), key, null);
        var url = await client.NewAccountAsync(null, null, false, cancellationToken);
        // The account key is saved with a trailing newline, in the same PEM form as the
        // platform's.
        return SaveAccount(new SiteAccountFile(authority.Name, authority.Directory,
            key.ExportPkcs8PrivateKeyPem() + "\n", url));
    }

    /// <summary>
    /// Polls an authorization until it leaves pending or processing, and throws unless it ended
    /// valid.
    /// </summary>
    async Task SettledAsync(AcmeClient client, AcmeAuthorization authorization, string hostname, CancellationToken cancellationToken)
    {
        authorization = await UntilAsync(() => client.AuthorizationAsync(authorization.Url, cancellationToken),
            current => current.Status is not ("pending" or "processing"), hostname, cancellationToken);
        if (authorization.Status != "valid")
        {
            throw new SiteOrderException(
                $"The certificate authority could not prove {hostname}: {authorization.Error ?? "the authorization is " + authorization.Status}.");
        }
    }

    /// <summary>
    /// Reads before checking the deadline, so there is always at least one read and a result that
    /// is done is accepted even when it comes late. A result done on the third read returns after
    /// about two seconds of delays.
    /// </summary>
    async Task<T> UntilAsync<T>(Func<Task<T>> read, Func<T, bool> done, string hostname, CancellationToken cancellationToken)
    {
        var deadline = _time.GetUtcNow() + s_orderTimeout;
        while (true)
        {
            var current = await read();
            if (done(current))
            {
                return current;
            }

            if (_time.GetUtcNow() >= deadline)
            {
                throw new SiteOrderException(
                    $"The certificate authority did not finish the order of {hostname} within {s_orderTimeout.TotalMinutes:0} minutes.");
            }

            await Task.Delay(s_poll, _time, cancellationToken);
        }
    }

    /// <summary>Generates the key a new order is signed with, when there isn't one pending.</summary>
    SiteCertificateFile Pending(SiteCertificateFile held)
    {
        // The existing pending pair is returned only when both the key and the request are
        // present.
        if (held.PendingKey is not null && held.PendingRequest is not null)
        {
            return held;
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The request is PEM-encoded here and saved with its key by Update, so it survives a
        // restart.
        var request = PemEncoding.WriteString("CERTIFICATE REQUEST", AcmeCertificates.RequestFor(key, held.Hostname));
        return Update(held.Hostname, current => current with
        {
            PendingKey = key.ExportPkcs8PrivateKeyPem(),
            PendingRequest = request
        });
    }

    /// <summary>Accepts a chain whose leaf is for the pending key, and serves it from then on.</summary>
    void Promote(string hostname, string chain, DateTimeOffset? renewFrom, bool reported)
    {
        // Without a pending key nothing can be matched, and the chain is ignored.
        var held = _held[hostname];
        if (held.PendingKey is null)
        {
            return;
        }

        using var leaf = X509Certificate2.CreateFromPem(chain);
        using var pending = ECDsa.Create();
        pending.ImportFromPem(held.PendingKey);
        // The leaf's public key has to equal the pending key's, or nothing is served.
        if (!leaf.PublicKey.EncodedKeyValue.RawData.AsSpan().SequenceEqual(new PublicKey(pending).EncodedKeyValue.RawData))
        {
            throw new SiteOrderException($"The certificate the gateway received for {hostname} isn't made from the key it asked with, so it isn't served.");
        }

        var notBefore = new DateTimeOffset(leaf.NotBefore.ToUniversalTime(), TimeSpan.Zero);
        var notAfter = new DateTimeOffset(leaf.NotAfter.ToUniversalTime(), TimeSpan.Zero);
        // Without a renewal time from the platform, renewal starts halfway through the
        // certificate's life.
        var renew = renewFrom ?? notBefore + (notAfter - notBefore) / 2;
        var promoted = Update(hostname, current => current with
        {
            Key = held.PendingKey,
            Request = current.PendingRequest,
            Chain = chain,
            NotBefore = notBefore,
            NotAfter = notAfter,
            RenewFrom = renew,
            Fingerprint = Convert.ToHexStringLower(SHA256.HashData(leaf.RawData)),
            Reported = reported,
            PendingKey = null,
            PendingRequest = null,
            State = Issued,
            Sentence = null,
            NextAttempt = null,
            WarnedAt = null
        });
        Serve(promoted);
        _logger.LogInformation("The gateway serves its own certificate of {Hostname}, valid until {NotAfter:yyyy-MM-dd} and renewed from {RenewFrom:yyyy-MM-dd}.",
            hostname, notAfter, renew);
    }

    /// <summary>
    ///     Warns once a day, from two thirds of the way through the certificate's life, that it hasn't been renewed.
    /// </summary>
    void WarnWhenLate(SiteCertificateFile? held, DateTimeOffset now)
    {
        // A 90-day certificate is warned about from day 60, and then at most once every 24 hours,
        // because WarnedAt holds back repeats. Promotion clears WarnedAt.
        if (held?.NotBefore is not { } notBefore || held.NotAfter is not { } notAfter
                                                 || now < notAfter - (notAfter - notBefore) / 3
                                                 || held.WarnedAt is { } warned && now - warned < TimeSpan.FromDays(1))
        {
            return;
        }

        var text = FormattableString.Invariant($"The certificate of {held.Hostname} is valid until {notAfter:yyyy-MM-dd HH:mm} UTC and hasn't been renewed: {(held.Sentence ?? "the platform or its authority has been out of reach").TrimEnd('.')}.");
        // The warning is recorded against the instance state as well as logged.
        _state.Failed(text);
        _logger.LogWarning("{Text} The gateway renews it as soon as it can.", text);
        Update(held.Hostname, current => current with { WarnedAt = now });
    }

    /// <summary>
    /// Builds the refusal text for a certificate signing request through
    /// SiteGatewaySync.RefusedText.
    /// </summary>
    internal static string OrderRefused(string enrolment, string hostname, string code, string? error)
    {
        return SiteGatewaySync.RefusedText(enrolment, "sign the certificate request of " + hostname, code, error);
    }

    internal static string AccountRefused(string enrolment, string authority, string code, string? error)
    {
        return SiteGatewaySync.RefusedText(enrolment,
            "give the gateway the installation's account at certificate authority '" + authority + "'", code, error);
    }

    /// <param name="api">The API as project and name, separated by a slash.</param>
    internal static string ClientRefused(string enrolment, string subject, string api, string code, string? error)
    {
        return SiteGatewaySync.RefusedText(enrolment,
            $"issue the client certificate '{subject}' of API '{api}' to the gateway", code, error);
    }

    /// <summary>Serves the certificate the gateway holds when it isn't the one already served.</summary>
    void Serve(SiteCertificateFile? held)
    {
        // Nothing is served after Forget, and nothing is served without both a chain and a key.
        if (_forgotten || held is not { } issued || issued.Chain is not { } chain || issued.Key is not { } key)
        {
            return;
        }

        var fingerprint = issued.Fingerprint;
        // The served set is only replaced when the held fingerprint differs from the one it
        // serves, so each pass doesn't set the same certificate again.
        if (!string.Equals(_certificates.Fingerprints.GetValueOrDefault(issued.Hostname), fingerprint,
                StringComparison.OrdinalIgnoreCase))
        {
            _certificates.Set(new ServedCertificate(issued.Hostname, chain, key));
        }
    }

    void Drop(string hostname)
    {
        // A certificate served under this name that isn't the gateway's own stays in place.
        if (Serves(hostname))
        {
            _certificates.Remove(hostname);
        }

        _held.TryRemove(hostname, out _);
        // The saved file is deleted along with the record.
        Delete(PathOf(CertificatePrefix, hostname));
    }

    SiteCertificateFile Update(string hostname, Func<SiteCertificateFile, SiteCertificateFile> change)
    {
        // A missing record starts as a fresh, reported record. Memory is updated even when the
        // save fails.
        var current = _held.GetValueOrDefault(hostname) ?? new SiteCertificateFile(hostname, null, null, null,
            null, null, null, null, true, null, null, null, null, null, null, null, null);
        var next = change(current);
        _held[hostname] = next;
        // Each change is written to disk straight away.
        Save(PathOf(CertificatePrefix, hostname), JsonSerializer.Serialize(next, SiteCertificateJson.Default.SiteCertificateFile));
        return next;
    }

    /// <summary>
    /// Same test as the one used while keeping client certificates: issued, named, and without a
    /// value.
    /// </summary>
    static bool Presents(ApiVersionEntry version)
    {
        return version.Connection?.ClientCertificate is { Issued: true, Value: null, Name: not null };
    }

    /// <summary>The middle of the certificate's life.</summary>
    static DateTimeOffset Half(X509Certificate2 leaf)
    {
        // The middle of the certificate's life: with a 90-day validity, 45 days after NotBefore.
        var notBefore = new DateTimeOffset(leaf.NotBefore.ToUniversalTime(), TimeSpan.Zero);
        return notBefore + (new DateTimeOffset(leaf.NotAfter.ToUniversalTime(), TimeSpan.Zero) - notBefore) / 2;
    }

    /// <summary>The client certificate kept for the API, from memory or the file store.</summary>
    SiteClientCertificateFile? ClientOf(string environmentUid, string projectUid, string apiUid)
    {
        // The key joins the environment, project and API identifiers with dots, and it also names
        // the file.
        var key = string.Join('.', environmentUid, projectUid, apiUid);
        if (_clients.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // A record read from disk is cached, so later lookups stay in memory.
        if (Read(PathOf(ClientPrefix, key), SiteCertificateJson.Default.SiteClientCertificateFile) is { } held)
        {
            _clients[key] = held;
            return held;
        }

        return null;
    }

    /// <summary>
    /// Keeps the record in memory first, so a failed save still leaves it usable until a restart.
    /// </summary>
    void SaveClient(SiteClientCertificateFile client)
    {
        var key = string.Join('.', client.EnvironmentUid, client.ProjectUid, client.ApiUid);
        _clients[key] = client;
        Save(PathOf(ClientPrefix, key), JsonSerializer.Serialize(client, SiteCertificateJson.Default.SiteClientCertificateFile));
    }

    SiteCertificateFile? Load(string hostname)
    {
        return Read(PathOf(CertificatePrefix, hostname), SiteCertificateJson.Default.SiteCertificateFile);
    }

    SiteAccountFile? LoadAccount(string authority)
    {
        return Read(PathOf(AccountPrefix, authority), SiteCertificateJson.Default.SiteAccountFile);
    }

    SiteAccountFile SaveAccount(SiteAccountFile account)
    {
        Save(PathOf(AccountPrefix, account.Authority), JsonSerializer.Serialize(account, SiteCertificateJson.Default.SiteAccountFile));
        return account;
    }

    /// <summary>
    /// A null path comes from a name that can't be encoded. An unreadable or malformed file is
    /// logged and treated as absent, so it gets written again.
    /// </summary>
    T? Read<T>(string? path, JsonTypeInfo<T> type) where T : class
    {
        if (path is null || !File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize(File.ReadAllBytes(path), type);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(ex, "The saved file '{Path}' could not be read, so the gateway makes it again.", path);
            return null;
        }
    }

    void Save(string? path, string content)
    {
        // Nothing is written after Forget.
        if (path is null || _forgotten)
        {
            return;
        }

        try
        {
            // The directory is created owner-only before the file is written whole, through
            // AtomicFile.
            RouteTableFiles.CreateOwnerOnly(_files.TableDirectory);
            AtomicFile.WriteOwnerOnly(path, content);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Kept in memory, and without the file a restart has nothing to start from - so the loss is stated rather than a new key appearing unexplained.
            _logger.LogWarning(ex, "The gateway could not save '{Path}', so a restart without the site's link would make a new key. Make the directory writable for the APIM instance.", path);
        }
    }

    /// <summary>
    /// A failed delete is logged and doesn't stop the caller.
    /// </summary>
    void Delete(string? path)
    {
        try
        {
            if (path is not null)
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "The gateway could not delete '{Path}'. Delete the file by hand.", path);
        }
    }

    /// <param name="name">The name the file is kept under; null where it can't be encoded into a file name.</param>
    string? PathOf(string prefix, string name)
    {
        // Names are lowercased first, so case variants of a hostname share one file.
        return KeyEncoding.TryEncode(name.ToLowerInvariant(), out var key)
                   ? Path.Combine(_files.TableDirectory, prefix + key + FileSuffix)
                   : null;
    }

    static HttpClient Client(SiteAuthority authority)
    {
        // An authority with CA certificates gets a handler built from them, and the client
        // disposes that handler along with itself.
        HttpMessageHandler handler = authority.Trust.Length > 0
                                         ? AcmeTrust.Handler(authority.Trust)
                                         : new SocketsHttpHandler();
        return new HttpClient(handler, true) { Timeout = TimeSpan.FromSeconds(30) };
    }

    static byte[] Der(string pem)
    {
        // Takes the first PEM block and decodes its base64 body.
        var fields = PemEncoding.Find(pem.AsSpan());
        return Convert.FromBase64String(pem[fields.Base64Data]);
    }

    static bool Orderable(string hostname)
    {
        // Local names and IP literals are never ordered. Brackets are trimmed so that "[::1]" is
        // recognized as an address.
        return hostname != "localhost" && !hostname.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
               && !IPAddress.TryParse(hostname.Trim('[', ']'), out _);
    }
}
