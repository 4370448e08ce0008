using System.Diagnostics;
using System.Diagnostics.Metrics;
using OpenTelemetry.Metrics;

namespace Fenvodor.Apim;

/// <summary>
/// The gateway's own measurements: how long calls take and how they end, and the route tables it
/// serves.
/// </summary>
public sealed class ApimMetrics
{
    /// <summary>
    /// The meter's name.
    /// </summary>
    public const string Name = "Fenvodor.Apim";

    /// <summary>
    /// The time from a call's arrival at the gateway to its response. Recorded once per call that
    /// found an API to serve it, with the outcome from <see cref="OutcomeAttribute"/>.
    /// </summary>
    public const string RequestDuration = "fenvodor.apim.request.duration";

    /// <summary>
    /// The time the upstream took to respond to a call, or to store a webhook's event, with the
    /// upstream's own outcome.
    /// </summary>
    public const string UpstreamDuration = "fenvodor.apim.upstream.duration";

    /// <summary>
    /// The API, by its name.
    /// </summary>
    public const string ApiAttribute = "fenvodor.api.name";

    /// <summary>
    /// The API's UID.
    /// </summary>
    public const string ApiUidAttribute = "fenvodor.api.uid";

    /// <summary>
    /// The name of the API version that served the call.
    /// </summary>
    public const string ApiVersionAttribute = "fenvodor.api.version";

    /// <summary>
    /// The route of the version that served the call, where the call has one.
    /// </summary>
    public const string RouteAttribute = "fenvodor.apim.route";

    /// <summary>
    /// The outcome of a call.
    /// </summary>
    public const string OutcomeAttribute = "fenvodor.apim.outcome";

    /// <summary>
    /// The <see cref="OutcomeAttribute"/> of a not-found reply for which no API matched.
    /// </summary>
    public const string NoApi = "no_api";

    /// <summary>
    /// The <see cref="OutcomeAttribute"/> of a not-found reply for which an API matched, but no
    /// route of its version did.
    /// </summary>
    public const string NoRoute = "no_route";

    /// <summary>
    /// The subscription the caller authenticated as, by name.
    /// </summary>
    public const string SubscriptionAttribute = "fenvodor.apim.subscription.name";

    /// <summary>
    /// The UID of the subscription the caller authenticated as.
    /// </summary>
    public const string SubscriptionUidAttribute = "fenvodor.apim.subscription.uid";

    /// <summary>
    /// The outcome of the exchange with the upstream.
    /// </summary>
    public const string UpstreamOutcomeAttribute = "fenvodor.apim.upstream.outcome";

    /// <summary>
    /// The HTTP method, under its semantic-convention name.
    /// </summary>
    public const string MethodAttribute = "http.request.method";

    /// <summary>
    /// The status code the caller was answered with, under its semantic-convention name.
    /// </summary>
    public const string StatusCodeAttribute = "http.response.status_code";

    private readonly Histogram<double> _duration;
    private readonly Counter<long> _requests;
    private readonly Counter<long> _subscriptionRequests;
    private readonly Histogram<double> _upstreamDuration;
    private readonly Counter<long> _unmatched;
    private readonly ServedRouteTables _tables;

    /// <summary>
    /// Takes the instruments, and measures what the gateway serves.
    /// </summary>
    public ApimMetrics(IMeterFactory meterFactory, ServedRouteTables tables, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(meterFactory);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(time);

        // The meter belongs to the factory, which disposes it with the instruments below.
        var meter = meterFactory.Create(Name);

        _duration = meter.CreateHistogram<double>(RequestDuration, "s", "Time from a call's arrival at the gateway to its response.");
        _requests = meter.CreateCounter<long>("fenvodor.apim.requests", "{request}", "Calls the gateway responded to.");
        _subscriptionRequests = meter.CreateCounter<long>("fenvodor.apim.subscription.requests", "{request}", "Calls made under a subscription, refused ones included.");
        _upstreamDuration = meter.CreateHistogram<double>(UpstreamDuration, "s", "Time the upstream took to respond to a call, or to store a webhook's event.");
        _unmatched = meter.CreateCounter<long>("fenvodor.apim.unmatched.requests", "{request}", "Not-found replies from the gateway, split by whether no API or no route of an API version matched.");
        _tables = tables;

        // The gauges read the served tables at each collection, so they follow tables swapped in
        // after startup without re-registering.
        _ = meter.CreateObservableGauge("fenvodor.apim.routetable.revision", () => Tables(static table => table.Revision), description: "Revision of each gateway this APIM instance serves.");
        // Age in seconds at collection time: a table generated 90 seconds before a scrape reports
        // 90.
        _ = meter.CreateObservableGauge("fenvodor.apim.routetable.age", () => Tables(table => (time.GetUtcNow() - table.GeneratedAt).TotalSeconds), "s", "Age of the gateway revision this APIM instance serves, per gateway.");
        // Each served version reports 1, tagged by its gateway, so a version served by two
        // gateways adds 2 to a sum across gateways.
        _ = meter.CreateObservableGauge("fenvodor.apim.served.version.count", ServedVersions, "{version}", "API versions this APIM instance serves, counted once per gateway.");
    }

    /// <summary>
    /// The boundaries of the duration histograms, in seconds, from 5ms to 30s.
    /// </summary>
    public static ExplicitBucketHistogramConfiguration DurationBuckets() => new()
    {
        Boundaries = [0.005, 0.01, 0.025, 0.05, 0.1, 0.25, 0.5, 1, 2.5, 5, 10, 30],
    };

    /// <summary>
    /// Records a call that found an API: its duration, its count, its count under its
    /// subscription, and the upstream's time where the call had one.
    /// </summary>
    public void Record(GatewayCall call)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Calls that found no API, or have no outcome yet, are not recorded here; a not-found
        // reply with no API goes through RecordUnmatched instead.
        if (call.Target is not { } target || call.Outcome is not { } outcome)
        {
            return;
        }

        // Duration and request count each get their own TagList, so the method and status added
        // for the counter never reach the duration histogram.
        _duration.Record(call.Elapsed.TotalSeconds, OutcomeTags(target, outcome, call.Route));

        var answered = OutcomeTags(target, outcome, call.Route);
        answered.Add(MethodAttribute, call.Method);
        answered.Add(StatusCodeAttribute, call.Status);
        _requests.Add(1, answered);

        // A call with no subscription adds to the request counter only; the subscription counter
        // counts only calls made under one.
        if (call.Subscription is { } accedited)
        {
            // The route is left out, so the subscription counter has one series per subscription,
            // API, version and outcome, whatever route served the call.
            var accredited = OutcomeTags(target, outcome, route: null);
            accredited.Add(SubscriptionAttribute, accedited);
            accredited.Add(SubscriptionUidAttribute, call.SubscriptionUid);
            _subscriptionRequests.Add(1, accredited);
        }

        // Only calls that reached an upstream have an upstream time; their upstream outcome is
        // tagged apart from the caller's outcome.
        if (call.UpstreamTime is { } upstream)
        {
            var tags = ApiTags(target);
            tags.Add(UpstreamOutcomeAttribute, call.UpstreamOutcome);
            _upstreamDuration.Record(upstream.TotalSeconds, tags);
        }
    }

    /// <summary>
    /// Counts a not-found reply the gateway gave a call that found no API, split by whether the
    /// host and path belong to no API at all, or to an API none of whose routes matched.
    /// </summary>
    public void RecordUnmatched(GatewayCall call, string? host, string path)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Only a 404 with no target counts; any other status, or a call that found an API, is
        // ignored.
        if (call.Target is not null || call.Status != StatusCodes.Status404NotFound)
        {
            return;
        }

        // Host and path only decide between the two outcomes and are not tagged, so this counter
        // has at most two series.
        _unmatched.Add(1, new KeyValuePair<string, object?>(OutcomeAttribute, _tables.ServesRootOf(host, path) ? NoRoute : NoApi));
    }

    /// <summary>
    /// One measurement per served table, tagged by environment and gateway; with no tables served,
    /// the gauge reports nothing.
    /// </summary>
    private IEnumerable<Measurement<T>> Tables<T>(Func<Contracts.Wire.RouteTable, T> figure)
        where T : struct =>
        _tables.Tables.Values.Select(table => new Measurement<T>(
            figure(table),
            new KeyValuePair<string, object?>("deployment.environment.name", table.Environment),
            new KeyValuePair<string, object?>("fenvodor.environment.uid", table.EnvironmentUid),
            new KeyValuePair<string, object?>("fenvodor.gateway.name", table.Gateway),
            new KeyValuePair<string, object?>("fenvodor.gateway.uid", table.GatewayUid)));

    private IEnumerable<Measurement<int>> ServedVersions() => _tables.ServedVersions.Select(served =>
    {
        return new Measurement<int>(1, ApiTags(served));
    });

    private static TagList OutcomeTags(ServedApi target, string outcome, string? route)
    {
        var tags = ApiTags(target);
        tags.Add(OutcomeAttribute, outcome);

        if (route is not null)
        {
            tags.Add(RouteAttribute, route);
        }

        return tags;
    }

    /// <summary>
    /// The base tags every API measurement shares, its gateway's among them; OutcomeTags are
    /// added on top of a copy.
    /// </summary>
    private static TagList ApiTags(ServedApi target) => new()
    {
        { "deployment.environment.name", target.Table.Environment },
        { "fenvodor.gateway.name", target.Table.Gateway },
        { "fenvodor.gateway.uid", target.Table.GatewayUid },
        { "fenvodor.environment.uid", target.Table.EnvironmentUid },
        { "fenvodor.project.name", target.Api.Project },
        { "fenvodor.project.uid", target.Api.ProjectUid },
        { ApiAttribute, target.Api.Name },
        { ApiUidAttribute, target.Api.Uid },
        { ApiVersionAttribute, target.Version.Version },
    };
}
