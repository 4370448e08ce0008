using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Fenvodor.Apim;

/// <summary>
///     Routes each call by the entrance it arrived on - the transport the host has learned for the
///     entrance's address.
/// </summary>
public static class EntranceStep
{
    /// <summary>
    ///     The `Strict-Transport-Security` header an answer over transport security carries - a
    ///     year, for this host.
    /// </summary>
    public const string StrictTransportSecurity = "max-age=31536000";

    /// <summary>Adds the step to the pipeline.</summary>
    public static IApplicationBuilder UseEntranceStep(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        var tables = app.ApplicationServices.GetRequiredService<ServedRouteTables>();
        var entrances = app.ApplicationServices.GetRequiredService<IOptions<ApimOptions>>().Value.Entrances;
        // Any configured entrance counts as a status listener of its own; then /metrics is refused
        // on every connection that is not status-only.
        var statusListenerApart = entrances is { Length: > 0 };

        return app.Use(async (context, next) =>
        {
            var connection = context.Features.Get<EntranceConnectionFeature>();
            // A connection without the feature passes through untouched: no host check, no
            // Strict-Transport-Security and no /metrics refusal.
            if (connection is null)
            {
                await next();

                return;
            }

            var path = context.Request.Path;

            if (connection.StatusOnly)
            {
                // PathString equality ignores case but not shape, so "/HEALTHZ" passes while
                // "/healthz/" or "/metrics/x" gets 404.
                if (path != "/healthz" && path != "/readyz" && path != "/metrics")
                {
                    await Answer(context, StatusCodes.Status404NotFound);

                    return;
                }

                await next();

                return;
            }

            var gateway = tables.GatewayOf(context.Request.Host.Host);

            // The host the request names belongs to a different gateway than the port the call arrived on.
            var by = connection.GatewayUid;
            // Both sides must be known to judge; a host no table claims, or a connection bound to
            // no gateway, passes this check.
            if (by is not null && gateway is not null
                               && !string.Equals(gateway, by, StringComparison.Ordinal))
            {
                await Answer(context, StatusCodes.Status421MisdirectedRequest);

                return;
            }

            // An answer over transport security says so - to a caller that then keeps to https.
            if (context.Request.IsHttps)
            {
                // Applied only when the response starts, so the header also lands on answers later
                // steps write, refusals included.
                context.Response.OnStarting(() =>
                {
                    context.Response.Headers.StrictTransportSecurity = StrictTransportSecurity;

                    return Task.CompletedTask;
                });
            }

            // With a status listener of its own, or on an API's host, the host's metrics are not reachable here.
            var onApi = gateway is not null;
            if ((statusListenerApart || onApi) && path.StartsWithSegments("/metrics", StringComparison.OrdinalIgnoreCase))
            {
                await Answer(context, StatusCodes.Status404NotFound);

                return;
            }

            await next();
        });
    }

    /// <summary>
    /// Only the status is set and no body is written; callers return without calling next, which
    /// ends the pipeline.
    /// </summary>
    private static Task Answer(HttpContext context, int status)
    {
        context.Response.StatusCode = status;

        return Task.CompletedTask;
    }
}
