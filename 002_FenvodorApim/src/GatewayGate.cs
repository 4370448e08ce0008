using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Fenvodor.Contracts;

namespace Fenvodor.Apim;

/// <summary>
///     The one refusal a gate rule may answer with: the status, the outcome the refusal is recorded
///     under, and - where the client can choose to come again later - how long it should wait.
/// </summary>
/// <param name="Status">The status given to the client.</param>
/// <param name="Outcome">The bounded value the refusal is recorded under.</param>
/// <param name="RetryAfterSeconds">
///     The <c>Retry-After</c> the client is left with, or zero when there is nothing to retry.
/// </param>
public sealed record GateRefusal(int Status, string Outcome, int RetryAfterSeconds = 0);

/// <summary>Where the gateway gates calls.</summary>
public static class GatewayGateExtensions
{
    /// <summary>Runs the gate once per call, before it is forwarded.</summary>
    public static IApplicationBuilder UseGatewayGate(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        var gate = app.ApplicationServices.GetRequiredService<GatewayGate>();

        return app.Use(gate.InvokeAsync);
    }
}

/// <summary>
///     Gates each call by the gateway's table, the entrance it arrived on and the registered rules,
///     before it is forwarded. A refusal is recorded on the call and logged.
/// </summary>
public sealed class GatewayGate
{
    private static readonly GateRefusal s_tableRefused = new(StatusCodes.Status404NotFound, "table_refused");
    private static readonly GateRefusal s_notExposed = new(StatusCodes.Status404NotFound, "not_exposed");

    // The host's own probes, which a gateway's host does not answer.
    private static readonly string[] s_probes = ["/healthz", "/readyz", "/metrics"];

    private readonly IGatewayRule[] _rules;
    private readonly ServedRouteTables _tables;
    private readonly ILogger<GatewayGate> _logger;

    /// <summary>Creates the gate. The rules are every registered rule, in the order the host registered them in.</summary>
    /// <param name="tables">The tables the host built from the routing document.</param>
    /// <param name="rules">The gateway's rules.</param>
    /// <param name="logger">Logs a refusal.</param>
    public GatewayGate(ServedRouteTables tables, IEnumerable<IGatewayRule> rules, ILogger<GatewayGate> logger)
    {
        _tables = tables;
        _logger = logger;
        _rules = rules.ToArray();
    }

    /// <summary>Gates one call and forwards what the rules admit.</summary>
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(next);

        var connection = context.Features.Get<EntranceConnectionFeature>();
        // Status-only connections and hosts no table claims bypass the gate entirely.
        if (connection?.StatusOnly == true || _tables.Find(context.Request.Host.Host) is not { } hosted)
        {
            await next(context);

            return;
        }

        var call = GatewayCall.Of(context);
        call.Entrance = connection?.Entrance;
        // Recorded before any refusal, so a refused call still names its gateway.
        call.Gateway = hosted.Table.Gateway;
        call.GatewayUid = hosted.GatewayUid;
        // A table refused as a whole answers 404 before probes, entrances or rules are looked at.
        if (hosted.Refused is not null)
        {
            RefuseAtHost(context, s_tableRefused);

            return;
        }

        // Probe paths on a gateway's host get a bare 404 with no Refusal recorded, so the outcome
        // is derived from the status.
        if (IsProbe(context.Request.Path))
        {
            call.RefusedAtHost = true;
            context.Response.StatusCode = StatusCodes.Status404NotFound;

            return;
        }

        // A call that arrived on an entrance reaches only a gateway exposed on that entrance.
        if (connection?.Entrance is { } listener
            && !(hosted.Table.Entrances ?? []).Contains(listener, StringComparer.Ordinal))
        {
            // A table listing no entrances counts as listing none, so it refuses every call that
            // arrived on a named entrance.
            RefuseAtHost(context, s_notExposed);

            return;
        }

        // Rules run in registration order and the first refusal stops the rest, so later rules,
        // counting ones included, never see that call.
        foreach (var rule in _rules)
        {
            if (await rule.JudgeGatewayAsync(context, hosted.Table) is { } refusal)
            {
                RefuseAtHost(context, refusal);

                return;
            }
        }

        await next(context);
    }

    /// <summary>
    ///     Judges a call already admitted toward an API version by the rules that version declared.
    /// </summary>
    /// <param name="context">The exchange.</param>
    /// <param name="target">The API and version the call was matched to.</param>
    /// <param name="settling">Re-judges an open call: rules that count are skipped and nothing is written.</param>
    /// <returns>True when every rule admits the call; otherwise the refusal is written to the response.</returns>
    public async ValueTask<bool> AdmitsVersionAsync(HttpContext context, ServedApi target, bool settling = false)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(target);

        // A version without rules of its own is admitted without consulting any rule.
        if (target.Version.Rules is not { } narrowed)
        {
            return true;
        }

        foreach (var rule in _rules.Where(rule => !settling || !rule.Counts))
        {
            if (await rule.JudgeVersionAsync(context, target, narrowed) is { } refusal)
            {
                if (!settling)
                {
                    Refuse(context, refusal);
                }

                return false;
            }
        }

        return true;
    }

    /// <summary>
    ///     The outcome an already admitted call would be refused under now, by the rules that do not
    ///     count calls, or null when none of them refuses it. Nothing is written to the exchange.
    /// </summary>
    /// <param name="context">An exchange carrying the call's credential; it receives nothing.</param>
    /// <param name="target">The API and version the call is headed for.</param>
    /// <returns>The refusal's outcome, or null.</returns>
    public async ValueTask<string?> RefusalOfOpenCallAsync(HttpContext context, ServedApi target)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(target);

        // Rules that count calls are not judged again for a call already admitted.
        foreach (var rule in _rules)
        {
            // Skipping rules that count keeps a re-check from counting the call a second time.
            if (rule.Counts)
            {
                continue;
            }

            if (await rule.JudgeGatewayAsync(context, target.Table) is { } refusal)
            {
                // Only the outcome comes back; the status and Retry-After are dropped and the
                // exchange is left untouched.
                return refusal.Outcome;
            }
        }

        if (target.Version.Rules is not { } narrowed)
        {
            return null;
        }

        foreach (var rule in _rules)
        {
            if (rule.Counts)
            {
                continue;
            }

            if (await rule.JudgeVersionAsync(context, target, narrowed) is { } refusal)
            {
                return refusal.Outcome;
            }
        }

        return null;
    }

    private static bool IsProbe(PathString path)
    {
        foreach (var probe in s_probes)
        {
            // Matches the probe itself or with one trailing slash: "/healthz" and "/healthz/"
            // match, "/healthz/x" does not.
            if (path.StartsWithSegments(probe, StringComparison.OrdinalIgnoreCase, out var rest)
                && (!rest.HasValue || rest.Value == "/"))
            {
                return true;
            }
        }

        return false;
    }

    private void RefuseAtHost(HttpContext context, GateRefusal refusal)
    {
        // Set before Refuse, which tells refusals at the gateway apart from those of a version's
        // rules.
        GatewayCall.Of(context).RefusedAtHost = true;

        Refuse(context, refusal);
    }

    private void Refuse(HttpContext context, GateRefusal refusal)
    {
        var call = GatewayCall.Of(context);
        call.Refusal = refusal.Outcome;
        context.Response.StatusCode = refusal.Status;
        // Zero or negative leaves the header off; 30 is written as "30" in invariant culture.
        if (refusal.RetryAfterSeconds > 0)
        {
            context.Response.Headers[HeaderNames.RetryAfter] =
                refusal.RetryAfterSeconds.ToString(CultureInfo.InvariantCulture);
        }

        // Debug level only; the status and Refusal on the call carry the refusal onward.
        _logger.LogDebug(
            "A call to gateway '{Gateway}' on entrance '{Entrance}' was refused: {Outcome}.",
            call.Gateway,
            call.Entrance,
            refusal.Outcome);
    }
}
