using Fenvodor.Contracts.Wire;
using Yarp.ReverseProxy.Model;

namespace Fenvodor.Apim;

/// <summary>What the subscription step reads off, and writes to, a call it has already admitted.</summary>
public static class SubscriptionRefusals
{
    /// <summary>The id of the proxy route the call was admitted on, or null when it was not routed by the proxy.</summary>
    public static string? ApiVersionRoute(this HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        return context.Features.Get<IReverseProxyFeature>()?.Route.Config.RouteId;
    }

    /// <summary>
    /// Records the refusal on the call and answers it: 401 with the version's challenges for a
    /// credential that proves nothing, 403 for a subscription or certificate that refuses the call,
    /// and 404 for anything else. Once the response has started, nothing is answered and it returns false.
    /// </summary>
    public static bool WriteSubscriptionRefusalTo(this HttpContext context, string refusal, ServedApi target)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(target);

        // Recorded even when too late to answer, so the call is logged under its refusal.
        GatewayCall.Of(context).Refusal = refusal;

        if (context.Response.HasStarted)
        {
            return false;
        }

        switch (refusal)
        {
            case "no_credential" or "unknown_credential":
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                GatewayChallenges.Set(context.Response, target, target.Table.Subscriptions.Where(subscription =>
                    subscription.Active && Array.IndexOf(subscription.Apis, target.QualifiedName) >= 0));
                break;
            case "not_granted" or "inactive" or "expired":
            case not null when refusal.StartsWith("certificate_", StringComparison.Ordinal):
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                break;
            default:
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                break;
        }

        return true;
    }
}
