using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Threading;
using Fenvodor.Contracts.Wire;
using Yarp.ReverseProxy.Configuration;

namespace Fenvodor.Apim;

/// <summary>
/// Keeps the route tables this instance serves the route to.
///
/// <para><see cref="Set"/> holds what a controller pushes; <see cref="Publish"/> rebuilds the route
/// <see cref="Tables"/> the gateway connections match against and gives YARP its own.</para>
///
/// <para>Which instance serves what: a standalone instance serves the tables marked as served by the
/// hub; an instance enrolled in a platform (its enrolment file, see <see cref="ApimOptions.Enrolment"/>)
/// serves only the tables marked as served by the sites.</para>
/// </summary>
public sealed class ServedRouteTables
{
    /// <summary>
    /// Read and written only while holding _swap. Keys compare ordinally, so gateway UIDs that
    /// differ only in case are separate tables.
    /// </summary>
    readonly InMemoryConfigProvider mm;
    readonly ILogger<ServedRouteTables> mn;

    /// <summary>
    /// The route tables, each read from the document pushed for them wholesale.
    ///
    /// <para>Lookups read <see cref="Tables"/>, not this dictionary: the swap stores a new
    /// <see cref="FrozenDictionary{TKey, TValue}"/> the readers share without a lock.</para>
    /// </summary>
    readonly Lock _swap = new();
    readonly Dictionary<string, RouteTable> _documents = new(StringComparer.Ordinal);

    /// <summary>
    /// The served tables keyed by gateway UID, frozen so gateway connections match requests
    /// against it without copying it.
    /// </summary>
    FrozenDictionary<string, RouteTable> _tables = FrozenDictionary<string, RouteTable>.Empty;

    /// <summary>
    /// Why a held route table is not served, so a proxied request is refused with the reason rather
    /// than with an <c>unknown host</c>.
    /// </summary>
    FrozenDictionary<string, string> _refused = FrozenDictionary<string, string>.Empty;

    /// <summary>
    /// The APIs being served, keyed by their route ID, so a <c>TransformRequest</c> delegate can
    /// find the <see cref="ServedApi"/> a matched route belongs to.
    ///
    /// <para>Built by <see cref="RouteTableProxyConfiguration.Build"/>, the same place the route
    /// IDs are made.</para>
    /// </summary>
    FrozenDictionary<string, ServedApi> _apisByRoute = FrozenDictionary<string, ServedApi>.Empty;

    /// <summary>
    /// The served APIs grouped by <see cref="WebhookRoutes.KeyOf"/>, so a mounted webhook's
    /// request is matched the same way a proxied one is.
    /// </summary>
    FrozenDictionary<string, ServedApi[]> _webhooks = FrozenDictionary<string, ServedApi[]>.Empty;

    /// <summary>
    /// The gateways this instance serves, keyed by every hostname any held table holds for
    /// them, the exact names and their wildcards alike, so a connection's SNI names the gateway
    /// whose certificate to present and whose hostname to hold it to.
    /// </summary>
    FrozenDictionary<string, HostedGateway> _byHostname = FrozenDictionary<string, HostedGateway>.Empty;

    /// <summary>
    /// These fields are replaced wholesale under _swap and read through Volatile.Read, so a reader
    /// sees either the old array or the new one, never a partial build.
    /// </summary>
    ApimInstanceTable[] _held = Array.Empty<ApimInstanceTable>();
    ServedApi[] _served = Array.Empty<ServedApi>();
    /// <summary>
    /// Once true, only Withdraw and StopServing set this back to false.
    /// </summary>
    volatile bool _ready;

    /// <summary>
    /// Either "hub" or "site", compared ordinally with each table's ServedBy.
    /// </summary>
    readonly string _servedHere;

    /// <summary>
    /// A table whose Requires names anything outside this set is refused whole rather than served
    /// without that rule. Adding a name here claims this instance enforces it.
    /// </summary>
    public static readonly FrozenSet<string> EnforcedRules = FrozenSet.Create(StringComparer.Ordinal,
        "networks",
        "callerLimit",
        "clientCertificate",
        "subscriptionLimit",
        "upstreams",
        "maxRequestSize",
        "relay");

    public ServedRouteTables(InMemoryConfigProvider proxy, ILogger<ServedRouteTables> logger)
    {
        mm = proxy;
        mn = logger;
        // With no options there is no enrolment to read, so this instance serves as the hub.
        _servedHere = "hub";
    }

    public ServedRouteTables(InMemoryConfigProvider proxy, IOptions<ApimOptions> options, ILogger<ServedRouteTables> logger)
        : this(proxy, logger)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A null or empty Enrolment counts as standalone.
        _servedHere = options.Value.Enrolment is { Length: > 0 } ? "site" : "hub";
    }

    /// <summary>Raised after a configuration is built from the held route tables.</summary>
    public event Action? Published;

    /// <summary>The gateway documents this instance serves, keyed by gateway UID.</summary>
    public FrozenDictionary<string, RouteTable> Tables => Volatile.Read(in _tables);

    /// <summary>
    /// Why a held route table is not served, keyed by gateway UID: such a table's hostnames are
    /// served as names no gateway holds, so its callers are refused rather than matched, and the
    /// apim instance that holds it says why, rather than having it silently deleted.
    /// </summary>
    public FrozenDictionary<string, string> Refused => Volatile.Read(in _refused);

    /// <summary>What each held route table was last built from, with the reason it is refused, if any.</summary>
    public IReadOnlyList<ApimInstanceTable> Held => Volatile.Read(in _held);
    public bool Ready => _ready;
    public IReadOnlyList<ServedApi> ServedVersions => Volatile.Read(in _served);

    /// <summary>
    /// Whether <paramref name="host"/>'s gateway serves the root of a version of an API: a path
    /// that is the version's root or lies below it. Its own gateway rather than the whole of them:
    /// two gateways serve versions of different APIs at the same roots.
    /// </summary>
    /// <param name="path">The request's target, within the space the gateway serves.</param>
    public bool ServesRootOf(string host, string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // An unmatched host and a refused gateway's host both give null here, so neither serves
        // any root.
        var gateway = GatewayOf(host);

        if (gateway == null)
        {
            return false;
        }

        foreach (var serving in Volatile.Read(in _served))
        {
            var root = serving.Api.RootOf(serving.Version.Version);

            // The character after the root must be a separator. For root "/v1", "/v1" and
            // "/v1/orders" match, but "/v10" does not.
            if (string.Equals(serving.Table.GatewayUid, gateway, StringComparison.Ordinal) &&
                path.StartsWith(root, StringComparison.Ordinal) &&
                (path.Length == root.Length || path[root.Length] == '/'))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The <see cref="ServedApi"/> a matched YARP route ID belongs to, so a middleware can find the
    /// route's rules and tags to check against the request: <c>null</c> if the route isn't one this
    /// instance serves.
    /// </summary>
    public ServedApi? ApiOfRoute(string routeId) => Volatile.Read(in _apisByRoute).GetValueOrDefault(routeId);

    /// <summary>
    /// The served API a request to a mounted webhook's prefix targets: the one mounted at
    /// <paramref name="prefix"/> in the version <paramref name="version"/> sits under, on a
    /// gateway serving <paramref name="host"/>. <c>null</c> when none is mounted there.
    /// </summary>
    public ServedApi? WebhookOf(string host, string prefix, string version)
    {
        // The key must be built the same way WebhookRoutes.Build built it, or no mounted webhook
        // is ever found.
        if (!Volatile.Read(in _webhooks).TryGetValue(WebhookRoutes.KeyOf(prefix, version), out var candidates))
        {
            return null;
        }

        // Hostnames compare literally here, case aside, so a host only covered by a listed
        // wildcard does not match. Among several candidates, the first in the built order wins.
        return candidates.FirstOrDefault(candidate =>
            Array.Exists(candidate.Table.Hostnames, hostname =>
                string.Equals(hostname, host, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>The gateway UID the hostname names, or <c>null</c>.</summary>
    public string? GatewayOf(string host) =>
        Find(host) is { Refused: null } hosted ? hosted.GatewayUid : null;

    /// <summary>
    /// The gateway the hostname names, exactly or through its one-level wildcard.
    ///
    /// <para><c>null</c> is a name no served gateway holds.</para>
    /// </summary>
    public HostedGateway? Find(string host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var byHostname = Volatile.Read(in _byHostname);

        // An exact name wins over its wildcard: "api.example.com" is tried before "*.example.com".
        if (byHostname.TryGetValue(host, out var hosted))
        {
            return hosted;
        }

        // Only one level is tried: "a.b.example.com" falls back to "*.b.example.com", never to
        // "*.example.com".
        if (HostnameMatch.Wildcard(host) is { } wildcard && byHostname.TryGetValue(wildcard, out var wild))
        {
            return wild;
        }

        return null;
    }

    /// <summary>
    /// Whether the gateway holding the hostname asks a caller for their certificate, by the
    /// certificate held for the exact name, else for its wildcard.
    /// </summary>
    /// <param name="serverName">The name the client asked for.</param>
    public bool AsksClientCertificate(string gatewayUid, string serverName)
    {
        ArgumentNullException.ThrowIfNull(serverName);

        if (!Tables.TryGetValue(gatewayUid, out var table))
        {
            return false;
        }

        var wildcard = HostnameMatch.Wildcard(serverName);
        HostnameCertificate? matched = null;

        // An exact name returns at once, while a wildcard is only remembered, so the exact
        // certificate wins whatever its position. If several wildcard entries match, the last one
        // listed wins.
        foreach (var certificate in table.Certificates ?? [])
        {
            if (string.Equals(certificate.Hostname, serverName, StringComparison.OrdinalIgnoreCase))
            {
                return certificate.AsksClientCertificate;
            }

            if (wildcard != null && string.Equals(certificate.Hostname, wildcard, StringComparison.OrdinalIgnoreCase))
            {
                matched = certificate;
            }
        }

        // No certificate for the name, or an unknown gateway, means no client certificate is asked
        // for.
        return matched?.AsksClientCertificate ?? false;
    }

    /// <summary>
    /// Whether the gateway's table lists <paramref name="entrance"/> among the entrances it answers on.
    /// </summary>
    public bool AnswersOn(string gatewayUid, string entrance)
    {
        if (Tables.TryGetValue(gatewayUid, out var table))
        {
            // A table without entrances answers on none. Entrances compare ordinally, case
            // included.
            return Array.Exists(table.Entrances ?? Array.Empty<string>(), served =>
                string.Equals(served, entrance, StringComparison.Ordinal));
        }

        return false;
    }

    /// <summary>
    /// Sets the route table for one gateway, replacing whatever a controller pushed for it.
    /// Nothing serves the change until <see cref="Publish"/>.
    /// </summary>
    public void Set(RouteTable table)
    {
        ArgumentNullException.ThrowIfNull(table);

        using (_swap.EnterScope())
        {
            // A later push for the same gateway replaces the earlier one.
            _documents[table.GatewayUid] = table;
        }
    }

    /// <summary>
    /// Sets the route tables of a snapshot under one lock, so nothing serves against a mixture of
    /// the old tables and the new.
    /// </summary>
    public void SetAll(IEnumerable<RouteTable> tables)
    {
        ArgumentNullException.ThrowIfNull(tables);

        using (_swap.EnterScope())
        {
            foreach (var table in tables)
            {
                _documents[table.GatewayUid] = table;
            }
        }
    }

    /// <summary>
    /// Discards the table of a gateway. Returns it for the application to log, or <c>null</c> if
    /// nothing was held for it.
    /// </summary>
    public RouteTable? Remove(string gatewayUid)
    {
        using (_swap.EnterScope())
        {
            return _documents.Remove(gatewayUid, out var table) ? table : null;
        }
    }

    /// <summary>The gateway UIDs this instance holds that a set no longer holds.</summary>
    public string[] Except(IReadOnlySet<string> gatewayUids)
    {
        using (_swap.EnterScope())
        {
            // ToArray runs while the lock is held. A lazy Where would otherwise read _documents
            // after the lock is released.
            return _documents.Keys.Where(gatewayUid => !gatewayUids.Contains(gatewayUid)).ToArray();
        }
    }

    /// <summary>
    /// Withdraws the tables of the given gateways, clears <see cref="Ready"/> and republishes.
    /// </summary>
    public void Withdraw(IReadOnlyCollection<string> gatewayUids)
    {
        ArgumentNullException.ThrowIfNull(gatewayUids);

        using (_swap.EnterScope())
        {
            foreach (var gatewayUid in gatewayUids)
            {
                _documents.Remove(gatewayUid);
            }

            // Cleared before publishing, because Swap only ever ORs _ready, so it cannot clear it
            // itself.
            _ready = false;
        }

        Swap(received: false, withdrawn: true);
    }

    /// <summary>
    /// Drops every table pushed, clears <see cref="Ready"/> and rebuilds, so the route is served
    /// to no gateway.
    /// </summary>
    public void StopServing()
    {
        using (_swap.EnterScope())
        {
            _documents.Clear();
            _ready = false;
        }

        Swap(received: false, withdrawn: true);
    }

    /// <summary>Marks the platform's word received and publishes, so an empty table serves as empty.</summary>
    public void PublishReceived() => Swap(received: true);

    /// <summary>
    /// Publishes the held route tables as the route tables this instance serves, and rebuilds the
    /// configuration YARP routes against.
    /// </summary>
    public void Publish() => Swap(received: false);

    void Swap(bool received, bool withdrawn = false)
    {
        using (_swap.EnterScope())
        {
            // Accepted reads the previous _refused to decide whether to warn, so it must run
            // before _refused is overwritten below.
            var (tables, refused, held) = Accepted(_documents);
            // Only accepted tables are built into routes; refused ones get no routes or clusters.
            var serving = Servable(tables.Values);
            // Routes and apisByRoute come from the same build, so every route ID YARP matches can
            // be found by ApiOfRoute.
            var (routes, clusters, apisByRoute) = RouteTableProxyConfiguration.Build(serving, mn);

            Volatile.Write(ref _tables, tables);
            Volatile.Write(ref _refused, refused);
            Volatile.Write(ref _apisByRoute, apisByRoute.ToFrozenDictionary(StringComparer.Ordinal));
            Volatile.Write(ref _webhooks, WebhookRoutes.Build(serving, mn));
            // The raw documents and the refusals go in as well as the served tables, which lets a
            // refused gateway's hostnames be indexed with their reason.
            Volatile.Write(ref _byHostname, HostedGateway.IndexOf(tables, _documents, refused, mn));
            Volatile.Write(ref _held, held);
            Volatile.Write(ref _served, serving.SelectMany(table => table.Apis.SelectMany(api =>
                api.Versions.Select(v => new ServedApi(table, api, v)))).ToArray());
            // An empty snapshot becomes ready only when the platform's word was received. A plain
            // Publish with no tables leaves Ready as it was, and a withdrawal's tables never set it.
            _ready = _ready || received || (!withdrawn && tables.Count > 0);

            // Updated inside the lock, so two concurrent publishes reach YARP in the same order as
            // the fields above.
            mm.Update(routes, clusters);
        }

        // Raised after the lock is released, so a slow handler does not hold up Set or another
        // publish.
        Published?.Invoke();
    }

    /// <summary>
    /// Splits the held tables into the ones this instance serves, built into the frozen table a
    /// lookup reads, and the ones it holds and refuses, with the reason: a rule it doesn't enforce.
    /// Tables meant for another kind of instance are skipped.
    /// </summary>
    (FrozenDictionary<string, RouteTable> Tables, FrozenDictionary<string, string> Refused, ApimInstanceTable[] Held) Accepted(Dictionary<string, RouteTable> held)
    {
        var tables = new Dictionary<string, RouteTable>(StringComparer.Ordinal);
        var refused = new Dictionary<string, string>(StringComparer.Ordinal);
        var records = new List<ApimInstanceTable>();
        var wasRefused = Volatile.Read(in _refused);

        // Ordered by UID so Held lists tables, and the log reports them, in the same order on
        // every publish.
        foreach (var (gatewayUid, table) in held.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // A table meant for the other kind of instance is left out of Tables, Refused and Held
            // alike.
            if (!string.Equals(table.ServedBy, _servedHere, StringComparison.Ordinal))
            {
                mn.LogDebug("The route table of gateway '{Gateway}' is served by its {ServedBy} instances, so this {Here} instance does not serve it.",
                    table.Gateway, table.ServedBy, _servedHere);

                continue;
            }

            // A null Requires is treated as requiring nothing.
            var unknown = (table.Requires ?? [])
                .Where(rule => !EnforcedRules.Contains(rule))
                .ToArray();

            if (unknown is { Length: > 0 })
            {
                // For Requires ["networks", "geo"] the reason reads "it requires the rules 'geo',
                // which this APIM instance doesn't enforce".
                var reason = $"it requires the rules {string.Join(", ", unknown.Select(rule => $"'{rule}'"))}, " +
                             "which this APIM instance doesn't enforce";

                refused[gatewayUid] = reason;
                records.Add(new ApimInstanceTable(table.Gateway, gatewayUid, table.Revision, reason));

                // Warns only when the refusal is new or its reason changed, so repeated publishes
                // don't repeat the warning.
                if (!wasRefused.TryGetValue(gatewayUid, out var earlier) || earlier != reason)
                {
                    mn.LogWarning("The route table of gateway '{Gateway}' is not served, because {Reason}, " +
                                  "so its hostnames are served as names no gateway holds. " +
                                  "Run this APIM instance at the platform's own version.",
                        table.Gateway, reason);
                }
            }
            else
            {
                tables[gatewayUid] = table;
                records.Add(new ApimInstanceTable(table.Gateway, gatewayUid, table.Revision, Reason: null));
            }
        }

        return (tables.ToFrozenDictionary(StringComparer.Ordinal), refused.ToFrozenDictionary(StringComparer.Ordinal), records.ToArray());
    }

    /// <summary>
    /// The accepted documents that have hostnames, logging a gateway with APIs but no hostname
    /// rather than serving it.
    /// </summary>
    List<RouteTable> Servable(IEnumerable<RouteTable> tables)
    {
        var serving = new List<RouteTable>();

        foreach (var table in tables)
        {
            // An accepted table without hostnames stays in Tables but yields no routes.
            if (table.Hostnames.Length > 0)
            {
                serving.Add(table);
                continue;
            }

            // A hostless gateway without APIs is skipped without a warning.
            if (table.Apis.Length > 0)
            {
                mn.LogWarning("Gateway '{Gateway}' has no hostname, so this APIM instance serves none of its APIs. Give it the hostname its callers use with fenvodor gateway set {Gateway} --hostname.",
                    table.Gateway, table.Gateway);
            }
        }

        return serving;
    }
}
