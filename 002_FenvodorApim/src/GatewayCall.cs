using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Yarp.ReverseProxy.Configuration;
using Yarp.ReverseProxy.Forwarder;
using Yarp.ReverseProxy.Model;

namespace Fenvodor.Apim;

/// <summary>
///     What a gateway records of one call: where it was headed, what it turned out to be, and how long
///     it took.
/// </summary>
public sealed class GatewayCall
{
    /// <summary>The upstream answered.</summary>
    public const string UpstreamAnswered = "ok";

    /// <summary>An error none of the more specific verdicts explains.</summary>
    public const string UpstreamFailed = "error";

    /// <summary>The upstream did not answer in time.</summary>
    public const string UpstreamTimedOut = "timeout";

    /// <summary>The upstream could not be connected to.</summary>
    public const string UpstreamUnreachable = "connect";

    /// <summary>Upstream traffic was blocked.</summary>
    public const string UpstreamNotConnected = "blocked";

    /// <summary>The caller closed the connection before the gateway answered.</summary>
    public const string UpstreamCanceled = "canceled";

    /// <summary>The request was stored.</summary>
    public const string UpstreamStored = "stored";

    /// <summary>The request was sent.</summary>
    public const string UpstreamSent = "sent";

    /// <summary>The upstream was unavailable.</summary>
    public const string UpstreamUnavailable = "unavailable";

    /// <summary>The entrance the call arrived on, when one was configured.</summary>
    public string? Entrance { get; set; }

    /// <summary>The gateway the matched table belongs to.</summary>
    public string? Gateway { get; set; }

    /// <summary>The identity that gateway occupies.</summary>
    public string? GatewayUid { get; set; }

    /// <summary>The API the call was headed for.</summary>
    public ServedApi? Target { get; set; }

    /// <summary>The route of <see cref="Target" /> that answered, relative to its version's root.</summary>
    public string? Route { get; set; }

    /// <summary>The subscription the call presented, when it presented one the version accepts.</summary>
    public string? Subscription { get; set; }

    /// <summary>The identity of <see cref="Subscription" />.</summary>
    public string? SubscriptionUid { get; set; }

    /// <summary>The HTTP method, when the client's is a standard method.</summary>
    public string Method { get; set; } = string.Empty;

    /// <summary>The status the client was given.</summary>
    public int Status { get; set; }

    /// <summary>From the receiving of the head to the last byte the client was given.</summary>
    public TimeSpan Elapsed { get; set; }

    /// <summary>What the call turned out to be.</summary>
    public string? Outcome { get; set; }

    /// <summary>The outcome a refusal gave the call.</summary>
    public string? Refusal { get; set; }

    /// <summary>Whether the call was refused at the host, before an API was matched.</summary>
    public bool RefusedAtHost { get; set; }

    /// <summary>The time the upstream request spent until the gateway completed or abandoned it.</summary>
    public TimeSpan? UpstreamTime { get; set; }

    /// <summary>The outcome of the last upstream attempt.</summary>
    public string? UpstreamOutcome { get; set; }

    /// <summary>The holder of what the gateway writes, or a fresh one if none was reached.</summary>
    public static GatewayCall Of(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // One record per exchange: the first caller creates and stores it, and every later step
        // gets that same instance.
        var call = context.Features.Get<GatewayCall>();
        if (call is not null)
        {
            return call;
        }

        call = new GatewayCall();
        context.Features.Set(call);

        return call;
    }

    /// <summary>
    ///     Records the API and version the call was matched to, on the exchange, on its activity and on
    ///     the call's record.
    /// </summary>
    public static GatewayCall Reach(HttpContext context, ServedApi target)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(target);

        // Stored as a feature as well, because Complete and later steps also look the target up
        // from the features.
        context.Features.Set(target);
        RequestSpanFilter.Mark(context.Features.Get<IHttpActivityFeature>()?.Activity, target);

        var call = Of(context);
        call.Target = target;

        return call;
    }

    /// <summary>
    ///     Fills in what the call turned out to be - the target, the subscription, the method, the status
    ///     and the outcome - and returns the path the span is named by.
    /// </summary>
    /// <param name="context">The exchange.</param>
    /// <param name="elapsed">The receiving of the head to the last byte given.</param>
    /// <returns>The matched route's path, or the request's path when no API was matched.</returns>
    public string Complete(HttpContext context, TimeSpan elapsed)
    {
        ArgumentNullException.ThrowIfNull(context);

        var match = context.Features.Get<SubscriptionMatch>();
        // ??= keeps what an earlier step recorded; the features only fill gaps.
        Target ??= context.Features.Get<ServedApi>();
        Gateway ??= Target?.Table.Gateway;
        GatewayUid ??= Target?.Table.GatewayUid;
        // A match found now overrides; without one, whatever subscription was recorded earlier
        // stays.
        Subscription = match?.Subscription.Name ?? Subscription;
        SubscriptionUid = match?.Subscription.Uid ?? SubscriptionUid;
        // Anything outside the nine standard methods becomes "_OTHER", keeping the recorded values
        // a fixed set; the comparison is ordinal, so "get" is "_OTHER" too.
        Method = s_methods.Contains(context.Request.Method) ? context.Request.Method : "_OTHER";
        Status = context.Response.StatusCode;
        Elapsed = elapsed;
        // A refusal's outcome wins over anything derived from the status or the upstream.
        Outcome = Refusal ?? OutcomeOf(context, match is not null);

        var target = Target;
        if (target is null)
        {
            return context.Request.Path.Value ?? "/";
        }

        var route = context.Features.Get<IReverseProxyFeature>()?.Route.Config;
        if (route is not null)
        {
            // With prefix "q/", a route id "q/orders" records "orders"; an id without the prefix
            // is kept whole, and a Route set earlier is never replaced.
            var prefix = $"{target.Api.RouteQualifier(target.Table.GatewayUid, target.Version.Version)}/";
            Route ??= route.RouteId.StartsWith(prefix, StringComparison.Ordinal)
                          ? route.RouteId[prefix.Length..]
                          : route.RouteId;

            // The route's pattern, not the concrete path, names the span, so calls differing only
            // by ids share one name.
            return route.Match.Path ?? context.Request.Path.Value ?? "/";
        }

        // Matched to an API but not through a proxy route: the version's catch-all pattern names
        // the span.
        return $"{target.Api.RootOf(target.Version.Version)}/{{**rest}}";
    }

    /// <summary>
    ///     Adds the time of one upstream attempt and records its outcome.
    /// </summary>
    /// <param name="elapsed">The time spent in this upstream attempt.</param>
    /// <param name="outcome">The forwarder's completion or abandonment outcome.</param>
    public void AddUpstreamTime(TimeSpan elapsed, string outcome)
    {
        // Attempts accumulate while only the last outcome is kept; attempts of 120 ms and 80 ms
        // record 200 ms.
        UpstreamTime = (UpstreamTime ?? TimeSpan.Zero) + elapsed;
        UpstreamOutcome = outcome;
    }

    private string OutcomeOf(HttpContext context, bool admitted)
    {
        // A 429 with no upstream time was produced on this side for an admitted call; a 429 the
        // upstream returned falls through to client_error.
        if (admitted && Status == StatusCodes.Status429TooManyRequests && UpstreamTime is null)
        {
            return s_rateLimited;
        }

        // Order matters: blocked beats every relay, forwarder-error and status verdict below.
        if (UpstreamOutcome == UpstreamNotConnected)
        {
            return s_upstreamBlocked;
        }

        // The relay's state, not a value the forwarder composes
        var relay = Target?.Version.Relay is not null;
        // With a relay, an unreachable or timed-out upstream counts as relay_unavailable instead
        // of a forwarder error.
        if (relay && UpstreamOutcome is UpstreamUnreachable or UpstreamTimedOut)
        {
            return s_relayUnavailable;
        }

        var error = context.Features.Get<IForwarderErrorFeature>()?.Error;
        if (error is not null and not ForwarderError.None)
        {
            // Cancellations and client-side body or upgrade failures are the caller's doing; every
            // other forwarder error is the upstream's.
            return CallersSide(error.Value) ? s_clientError : s_upstreamError;
        }

        if (UpstreamOutcome == UpstreamUnavailable)
        {
            return s_upstreamError;
        }

        // Only the status is left: 4xx is client_error, 5xx server_error, anything below 400 "ok".
        return Status switch
        {
            >= StatusCodes.Status400BadRequest and < StatusCodes.Status500InternalServerError => s_clientError,
            >= StatusCodes.Status500InternalServerError => s_serverError,
            _ => UpstreamAnswered
        };
    }

    private static bool CallersSide(ForwarderError error) => error is
        ForwarderError.RequestCanceled or
        ForwarderError.RequestBodyCanceled or
        ForwarderError.RequestBodyClient or
        ForwarderError.ResponseBodyCanceled or
        ForwarderError.ResponseBodyClient or
        ForwarderError.UpgradeRequestCanceled or
        ForwarderError.UpgradeRequestClient or
        ForwarderError.UpgradeResponseCanceled or
        ForwarderError.UpgradeResponseClient;

    private static readonly string s_rateLimited = "rate_limited";
    private static readonly string s_upstreamBlocked = "upstream_blocked";
    private static readonly string s_relayUnavailable = "relay_unavailable";
    private static readonly string s_upstreamError = "upstream_error";
    private static readonly string s_clientError = "client_error";
    private static readonly string s_serverError = "server_error";

    private static readonly HashSet<string> s_methods = new(StringComparer.Ordinal)
    {
        HttpMethods.Get,
        HttpMethods.Head,
        HttpMethods.Post,
        HttpMethods.Put,
        HttpMethods.Delete,
        HttpMethods.Connect,
        HttpMethods.Options,
        HttpMethods.Trace,
        HttpMethods.Patch
    };
}
