using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// The API gateway step that determines which subscription the incoming request is under before it is allowed through
/// YARP's proxy middleware.
///
/// This filter runs before the proxy, reads the credential the client presents, and matches it against the subscriptions of the
/// route table served for the route's environment. A request that proves no subscription, or proves one that does not open this
/// API version, is answered here and never reaches the API.
///
/// <para>An admitted request is forwarded without the gateway's own credentials: the granted subscription's come off on every
/// forwarded route, and a presented token unless the route's metadata asks for the authorization to be forwarded.</para>
/// </summary>
public sealed class SubscriptionFilter(
    ServedRouteTables served, GatewayGate gate, CertificateJudge judge,
    OidcTokenValidator tokens, TimeProvider time, ILogger<SubscriptionFilter> logger)
{
    private readonly ServedRouteTables _served = served;
    private readonly GatewayGate _gate = gate;
    private readonly CertificateJudge _judge = judge;
    private readonly OidcTokenValidator _tokens = tokens;
    private readonly TimeProvider _time = time;
    private readonly ILogger<SubscriptionFilter> _logger = logger;

    public const string ApiKeyHeader = "X-Api-Key";
    public const string ApiKeyQueryParameter = "x-api-key";

    public async Task InvokeAsync(HttpContext context, Func<Task> next)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(next);

        var route = context.GetReverseProxyFeature().Route.Config;
        var routeId = route.RouteId;

        // A route the served tables know no API for is answered with a 404.
        var target = _served.ApiOfRoute(routeId);
        if (target is null)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // These credentials are read before the gateway's own are stripped from the request, so
        // the watch can prove them again later even though the headers are gone by then.
        var presented = PresentedCredentials.Of(context.Request);
        var match = await MatchAsync(context, target, presented);

        if (match is not null)
        {
            // The request reaches the API carrying no generated credential of the gateway's own.
            GatewayCredentials.RemoveFrom(
                context.Request, match.Subscription,
                forwardsAuthorization: ApiVersionSpec.Forwards(route.Metadata, "fenvodor-forward-authorization"));

            await ForwardAsync(context, next, routeId, match, presented);
        }
    }

    /// <summary>
    /// Decides whether the presented request may enter the API version <paramref name="target"/>: the environment's
    /// <see cref="GatewayGate"/> must admit the version, and a subscription that lists the version - anonymous, or proven by the
    /// request's own credential - must hold at the time of the request. Returns the match, or <see langword="null"/> after setting
    /// a 401 with the challenges or a 403 for a subscription that refuses the request.
    /// </summary>
    public Task<SubscriptionMatch?> MatchAsync(HttpContext context, ServedApi target)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(target);
        return MatchAsync(context, target, PresentedCredentials.Of(context.Request));
    }

    private async Task<SubscriptionMatch?> MatchAsync(
        HttpContext context, ServedApi target, PresentedCredentials presented)
    {
        var call = GatewayCall.Reach(context, target);

        // The gate admits the version before anything about the request is proven.
        if (!await _gate.AdmitsVersionAsync(context, target))
        {
            return null;
        }

        // One timestamp serves every check in this pass, so the loop and the checks after it agree
        // on expiry.
        var now = _time.GetUtcNow();

        SubscriptionEntry? proven = null;

        SubscriptionEntry? anonymous = null;

        foreach (var subscription in target.Table.Subscriptions)
        {
            if (subscription.Type == "anonymous")
            {
                // A later anonymous entry replaces the held one only when it permits the request,
                // so a permitting anonymous subscription is kept over one that refuses.
                if (Lists(subscription, target) && (anonymous is null || RefusalOf(subscription, target, now) is null))
                {
                    anonymous = subscription;
                }

                continue;
            }

            var matched = await ProvesAsync(subscription, presented, context, target.Table);
            if (matched)
            {
                // A proven subscription that permits admits the request at once. Only the first
                // proven subscription that refuses is kept, for the 403.
                if (RefusalOf(subscription, target, now) is null)
                {
                    return Admit(context, target, subscription);
                }

                proven ??= subscription;
            }
        }

        // Anonymous access is used only after no presented credential proved a permitting
        // subscription, whatever order the table lists them in.
        if (anonymous is not null && RefusalOf(anonymous, target, now) is null)
        {
            return Admit(context, target, anonymous);
        }

        // A refusing anonymous subscription counts as proven only when no credential proved one,
        // so the request gets a 403 naming its refusal instead of a 401.
        proven ??= anonymous;

        if (proven is null)
        {
            // The credential named no subscription at all: the challenges are all the gateway has to offer, and they say
            // nothing about why the request was refused.
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;

            // Challenges are offered only for subscriptions that list this API and would permit
            // the request now.
            GatewayChallenges.Set(context.Response, target, target.Table.Subscriptions.Where(subscription => RefusalOf(subscription, target, now) is null));

            // A client certificate counts as a credential only when some certificate subscription
            // of this API could ask for it.
            call.Refusal = presented is not null && presented.ApiKey is null && presented.QueryKey is null && presented.Basic is null && presented.Bearer is null && !CertificateAsked(presented, target)
                ? "no_credential"
                : "unknown_credential";

            _logger.LogDebug(
                "A request to the API '{Api}' in environment '{Environment}' was refused because it proved no subscription.",
                target.QualifiedName, target.Table.Environment);

            return null;
        }

        context.Response.StatusCode = StatusCodes.Status403Forbidden;

        call.Subscription = proven.Name;
        call.SubscriptionUid = proven.Uid;
        call.Refusal = RefusalOf(proven, target, now);

        // Every subscription that reaches this point refuses the request, so the default branch is
        // the expired case.
        switch (call.Refusal)
        {
            case "not_granted":
                _logger.LogDebug(
                    "A request to the API '{Api}' in environment '{Environment}' was refused because its subscription '{Subscription}' does not open this API.",
                    target.QualifiedName, target.Table.Environment, proven.Name);
                break;
            case "inactive":
                _logger.LogDebug(
                    "A request to the API '{Api}' in environment '{Environment}' was refused because its subscription '{Subscription}' is inactive.",
                    target.QualifiedName, target.Table.Environment, proven.Name);
                break;
            default:
                _logger.LogDebug(
                    "A request to the API '{Api}' in environment '{Environment}' was refused because its subscription '{Subscription}' has expired.",
                    target.QualifiedName, target.Table.Environment, proven.Name);
                break;
        }

        return null;
    }

    /// <summary>
    /// How often an open request is checked again when its cluster sets no activity timeout of its own: the YARP proxy's own
    /// default activity timeout.
    /// </summary>
    private static readonly TimeSpan s_proxyActivityTimeout = TimeSpan.FromSeconds(100);

    /// <summary>
    /// An unset, zero or negative cluster timeout falls back to 100 seconds. A cluster timeout of
    /// 30 seconds means a check every 30 seconds.
    /// </summary>
    private static TimeSpan ActivityTimeoutOf(HttpContext context)
        => context.GetReverseProxyFeature().Cluster?.Config.HttpRequest?.ActivityTimeout is { } timeout && timeout > TimeSpan.Zero
            ? timeout
            : s_proxyActivityTimeout;

    /// <summary>
    /// This is an exact, case-sensitive match on the qualified name.
    /// </summary>
    private static bool Lists(SubscriptionEntry subscription, ServedApi target)
        => Array.IndexOf(subscription.Apis, target.QualifiedName) >= 0;

    /// <summary>
    /// The refusal a subscription gives for the request, or <see langword="null"/> when it permits it:
    /// an inactive grant is told apart from an expired one, so the gateway's refusal names what is wrong rather than lumping the two.
    /// </summary>
    private static string? RefusalOf(SubscriptionEntry subscription, ServedApi target, DateTimeOffset now)
    {
        if (!Lists(subscription, target))
        {
            return "not_granted";
        }

        if (!subscription.Active)
        {
            return "inactive";
        }

        // The expiry is inclusive. A subscription expiring at 12:00:00 refuses a request made at
        // exactly 12:00:00.
        return subscription.ExpiresAt is { } expiresAt && now >= expiresAt ? "expired" : null;
    }

    /// <summary>
    /// Hands the admitted subscription's additional headers to the request - replacing the caller's own value of each, and
    /// clearing the value every other subscription of the table for this API would bring - and records the match on the context.
    /// </summary>
    private static SubscriptionMatch Admit(HttpContext context, ServedApi target, SubscriptionEntry subscription)
    {
        // The headers that any subscription listing this API would bring are removed first, and
        // only then are the admitted subscription's headers set, so a caller cannot supply another
        // subscription's value. Reversing the two loops would erase the admitted values.
        foreach (var entry in target.Table.Subscriptions)
        {
            if (Lists(entry, target))
            {
                foreach (var name in entry.AdditionalHeaders.Keys)
                {
                    context.Request.Headers.Remove(name);
                }
            }
        }

        foreach (var (name, value) in subscription.AdditionalHeaders)
        {
            context.Request.Headers[name] = value;
        }

        var match = new SubscriptionMatch(target, subscription);

        // The match is stored under its own type, so a later match would replace it.
        context.Features.Set(match);

        return match;
    }

    /// <summary>
    /// The request presented a client certificate while a certificate subscription of this API exists.
    /// </summary>
    private static bool CertificateAsked(PresentedCredentials presented, ServedApi target)
        => presented.Certificate is not null
            && target.Table.Subscriptions.Any(subscription => subscription.Type == "certificate" && Lists(subscription, target));

    /// <summary>
    /// Forwards the request to the proxy; a forwarding that does not complete at once is watched on a timer until it has.
    /// </summary>
    private async Task ForwardAsync(
        HttpContext context, Func<Task> next, string routeId, SubscriptionMatch match, PresentedCredentials presented)
    {
        var forwarding = next();

        // A forwarding that is already complete needs no watch, and no timer is created for it.
        if (forwarding.IsCompleted)
        {
            await forwarding;

            return;
        }

        // The timer runs on the injected TimeProvider, so its ticks follow that clock.
        using var timer = new PeriodicTimer(ActivityTimeoutOf(context), _time);

        var watching = WatchAsync(context, routeId, match, presented, timer);

        try
        {
            await forwarding;
        }
        finally
        {
            // The timer first, then the watching itself.
            timer.Dispose();

            await watching;
        }
    }

    /// <summary>
    /// Checks on each tick of <paramref name="timer"/> that a request the gateway has already admitted is still one it would admit,
    /// and ends the request when it no longer is. The watch ends when the forwarding beside it has.
    /// </summary>
    private async Task WatchAsync(
        HttpContext context, string routeId, SubscriptionMatch match, PresentedCredentials presented, PeriodicTimer timer)
    {
        // The loop ends when the timer is disposed. A cancelled RequestAborted makes the wait
        // throw instead.
        while (await timer.WaitForNextTickAsync(context.RequestAborted))
        {
            var target = _served.ApiOfRoute(routeId);

            // The served table can change under a still-open request.
            if (target is null)
            {
                if (!context.Response.HasStarted)
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                }

                context.Abort();

                return;
            }

            // The subscription check comes first. The gate is asked again, with settling, only
            // when this route is the request's API version route, and its refusal is the
            // environment's name.
            var refusal = await RefusalOfOpenCallAsync(context, target, match.Subscription, presented)
                ?? (routeId == context.ApiVersionRoute()
                    && !await _gate.AdmitsVersionAsync(context, target, settling: true)
                        ? target.Table.Environment
                        : null);

            if (refusal is not null)
            {
                // When writing the refusal returns false, the request is aborted instead.
                if (!context.WriteSubscriptionRefusalTo(refusal, target))
                {
                    context.Abort();
                }

                return;
            }
        }
    }

    /// <summary>
    /// The refusal of an already admitted request: the gate's verdict first, then what the same credential proves now -
    /// a removed subscription is an unknown credential, an inactive or expired grant names the same verdict as at the door.
    /// </summary>
    private async Task<string?> RefusalOfOpenCallAsync(
        HttpContext context, ServedApi target, SubscriptionEntry admitted, PresentedCredentials presented)
    {
        var refused = await _gate.RefusalOfOpenCallAsync(context, target);

        if (refused is not null)
        {
            return refused;
        }

        // The admitted entry is looked up again by Uid, because the table may have been replaced
        // and the old copy would still hold the old Active and ExpiresAt values.
        var subscription = target.Table.Subscriptions.FirstOrDefault(c => string.Equals(c.Uid, admitted.Uid, StringComparison.Ordinal));

        if (subscription is null)
        {
            // A removed anonymous subscription leaves a request that never had a credential.
            return admitted.Type == "anonymous" ? "no_credential" : "unknown_credential";
        }

        // A credential subscription is proven again against the current table, so changing its
        // stored hash or certificate spec ends a request that is still open.
        if (subscription.Type != "anonymous"
            && !await ProvesAsync(subscription, presented, context, target.Table))
        {
            return "unknown_credential";
        }

        // The time is read on every tick, so a grant that expires while the request is open ends
        // it.
        return RefusalOf(subscription, target, _time.GetUtcNow());
    }

    /// <summary>
    /// Whether the request proves this subscription against the served table the request's environment applies.
    /// </summary>
    private async Task<bool> ProvesAsync(
        SubscriptionEntry subscription, PresentedCredentials presented, HttpContext context, RouteTable table)
        => subscription.Type switch
        {
            "certificate" => presented.Certificate is not null && subscription.Credential.Certificate is { } spec
                && _judge.Judge(presented.Certificate, ClientCertificates.IntermediatesOf(context), table.ClientCertificate?.Authorities ?? []).Admits(spec.Authority, spec.Name),
            "apikey" => SecretHash.Verify(presented.ApiKey, subscription.Credential.ApiKeyHash),
            "queryparameter" => SecretHash.Verify(presented.QueryKey, subscription.Credential.QueryParameterHash),
            "basic" => SecretHash.Verify(presented.Basic, subscription.Credential.BasicHash),
            "oidc" when presented.Bearer is { } token && subscription.Credential.Oidc is { } oidc
                => await _tokens.ValidateAsync(token, oidc, table, context.RequestAborted),
            _ => false
        };
}
