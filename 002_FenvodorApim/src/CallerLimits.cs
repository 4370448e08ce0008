/*
 * Applies per-caller rate limits at two levels, the gateway and a served API version, each counted
 * under its own scope string. Both entry points funnel into Judge, which skips unusable limits,
 * then asks the shared CallerLimiter to admit the request by scope and remote address, turning a
 * denial into a 429 refusal. Requests without a remote address pass unlimited; a per-gateway
 * timestamp map throttles the warning logged for them.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// Enforces the configured per-caller rate limits.
///
/// The gateway's limit is judged at the gateway, a version's limit at the version. Where no limit is
/// configured, nothing is enforced.
/// </summary>
public sealed class CallerLimits : IGatewayRule
{
    private static readonly TimeSpan s_warningInterval = TimeSpan.FromMinutes(1);
    private readonly CallerLimiter _limiter;
    private readonly TimeProvider _time;
    private readonly ILogger<CallerLimits> _logger;
    private readonly ConcurrentDictionary<string, long> _warnedAt = new(StringComparer.Ordinal);

    public CallerLimits(CallerLimiter limiter, TimeProvider time, ILogger<CallerLimits> logger)
    {
        _limiter = limiter;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// This rule's refusals are counted.
    /// </summary>
    public bool Counts => true;

    public ValueTask<GateRefusal?> JudgeGatewayAsync(HttpContext context, RouteTable table)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(table);

        return ValueTask.FromResult(Judge(context, table, table.GatewayUid, table.CallerLimit));
    }

    public ValueTask<GateRefusal?> JudgeVersionAsync(HttpContext context, ServedApi target, GatewayRules rules)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(rules);

        // The scope joins gateway uid, API uid and version, e.g. "g1/orders@2", so each version's
        // budget is counted apart from the gateway's and from other versions.
        return ValueTask.FromResult(Judge(context, target.Table, $"{target.Table.GatewayUid}/{target.Api.Uid}@{target.Version.Version}", rules.CallerLimit));
    }

    private GateRefusal? Judge(HttpContext context, RouteTable table, string scope, RateLimit? limit)
    {
        // A missing limit, a permit count of zero or less, or a window under one millisecond is
        // treated as no limit at all.
        if (limit is null || limit.PermitLimit <= 0 || limit.Window < TimeSpan.FromMilliseconds(1))
        {
            return null;
        }

        var address = context.Connection.RemoteIpAddress;

        if (address is null)
        {
            WarnNoCaller(context, table);
            return null;
        }

        var decision = _limiter.Acquire(scope, limit, address);

        // A denied caller gets 429 with the limiter's retry-after seconds under the code
        // "caller_limited".
        return decision.Admit ? null : new GateRefusal(StatusCodes.Status429TooManyRequests, "caller_limited", decision.RetryAfterSeconds);
    }

    /// <summary>
    /// Says so at most once a minute per gateway when a request carries no caller address, naming the
    /// proxy it arrived from when that is known.
    /// </summary>
    private void WarnNoCaller(HttpContext context, RouteTable table)
    {
        var gateway = table.Gateway;
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();

        // The seed is half of long.MinValue so that now minus it stays positive without
        // overflowing, letting the first warning through.
        var last = _warnedAt.GetOrAdd(table.GatewayUid, long.MinValue / 2);
        // TryUpdate swaps only if the stored time is still the one read, so among concurrent
        // requests just one logs per minute.
        if (now - last < s_warningInterval.TotalMilliseconds || !_warnedAt.TryUpdate(table.GatewayUid, now, last))
        {
            return;
        }

        var front = context.Features.Get<CallerFrontFeature>();

        if (front is not null)
        {
            _logger.LogWarning(
                "Requests to gateway '{Gateway}' name no caller: they arrive from {Front}, a proxy in front of APIM, without the caller's address, so the gateway's caller limit is not applied to them. "
                + "Check the CDN ranges in FENVODOR_EDGE_RANGES and how the balancer in front of the installation passes the caller's address.",
                gateway, front.Address);
        }
        else
        {
            _logger.LogWarning(
                "Requests to gateway '{Gateway}' arrive with no caller address, so the gateway's caller limit is not applied to them.",
                gateway);
        }
    }
}
