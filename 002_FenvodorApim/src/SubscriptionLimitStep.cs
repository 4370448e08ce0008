/*
 * Lets a call through only if its subscription's rate limit admits it. The SubscriptionMatch
 * feature, set earlier in the pipeline, supplies the subscription, API and gateway. LimitOf picks
 * the limit, LimitPartitionOf keys the counts by gateway, API and subscription uid, and
 * SubscriptionLimiter decides. A refused call gets 429 with Retry-After, and the rest of the
 * pipeline never runs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Fenvodor.Contracts;

namespace Fenvodor.Apim;

public sealed class SubscriptionLimitStep(SubscriptionLimiter limiter)
{
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(next);

        var match = context.Features.Get<SubscriptionMatch>();

        // A call with no resolved subscription, or where neither the subscription's limit nor the
        // version's is usable, isn't limited at all.
        if (match is null || LimitOf(match) is not { } limit)
        {
            await next(context);

            return;
        }

        var decision = await limiter.AcquireAsync(LimitPartitionOf(match, limit), context.RequestAborted);

        if (decision.Admit)
        {
            await next(context);
        }
        else
        {
            // The status and this header are all a refused caller gets; nothing else is written to
            // the response.
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            context.Response.Headers[HeaderNames.RetryAfter] = decision.RetryAfterSeconds.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The key a call's counts are kept under.</summary>
    public static string KeyOf(SubscriptionMatch match, RateLimit limit)
    {
        return LimitPartitionOf(match, limit).Key;
    }

    public static LimitPartition LimitPartitionOf(SubscriptionMatch match, RateLimit limit)
    {
        ArgumentNullException.ThrowIfNull(match);
        ArgumentNullException.ThrowIfNull(limit);

        return new LimitPartition(
            match.Target.Table.GatewayUid,
            match.Target.Api.Uid,
            match.Subscription.Uid,
            limit);
    }

    public static string PartitionOf(SubscriptionMatch match)
    {
        ArgumentNullException.ThrowIfNull(match);

        return LimitPartition.NameOf(match.Target.Table.GatewayUid, match.Target.Api.Uid, match.Subscription.Uid);
    }

    /// <summary>The limit a call is under: its subscription's, defaulted from the version's.</summary>
    /// <remarks>
    /// A limit with no window or no requests is no limit.
    /// </remarks>
    public static RateLimit? LimitOf(SubscriptionMatch match)
    {
        ArgumentNullException.ThrowIfNull(match);

        // A subscription limit with zero permits falls back to the version's limit rather than
        // refusing every call.
        return Usable(match.Subscription.RateLimit) ?? Usable(match.Target.Version.RateLimit);
    }

    private static RateLimit? Usable(RateLimit? limit)
    {
        // A window under 1 ms would truncate to 0 whole milliseconds, and the limiter divides by
        // the window in milliseconds.
        return limit is { PermitLimit: > 0, Window: var window } && window >= TimeSpan.FromMilliseconds(1) ? limit : null;
    }
}
