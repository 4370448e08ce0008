using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// One rule of the gateway's gate: judged for every call at the gateway, and for a call matched to
/// an API version by the rules that version declared. A null refusal admits the call.
/// </summary>
public interface IGatewayRule
{
    /// <summary>
    /// Whether judging a call spends a count, so a call already admitted is never judged by this
    /// rule again.
    /// </summary>
    bool Counts { get; }

    /// <summary>Judges a call by the rules of the gateway's table.</summary>
    ValueTask<GateRefusal?> JudgeGatewayAsync(HttpContext context, RouteTable table);

    /// <summary>Judges a call matched to an API version by the rules the version declared.</summary>
    ValueTask<GateRefusal?> JudgeVersionAsync(HttpContext context, ServedApi target, GatewayRules rules);
}
