using System.Net;

namespace Fenvodor.Apim;

/// <summary>
/// Reads who answers for the caller from the connection an arrival came on, and puts it in the
/// connection's remote address where the limiter and the subscription filter read it.
/// </summary>
/// <remarks>
/// <para>
/// An arrival whose proxy named a caller from one of <see cref="ApimOptions.EdgeRanges"/> takes
/// its caller from <see cref="CdnCallerHeader"/>; where that header names no address, the edge
/// node is the caller's front and the arrival has no caller. An arrival whose proxy named no
/// caller has the proxy as its front.
/// </para>
/// <para>
/// An arrival that reached an entrance straight from an edge node has no caller, and the node is
/// its front. Every header a caller could name itself by is removed before any rule reads it.
/// </para>
/// </remarks>
public static class ArrivalStep
{
    /// <summary>
    /// The header an edge node sends with the address it took a call from.
    /// </summary>
    public const string CdnCallerHeader = "CF-Connecting-IP";

    /// <summary>
    /// CdnCallerHeader is on this list too, and so is read before these headers are removed.
    /// </summary>
    private static readonly string[] s_callerClaims =
    [
        "X-Real-Ip",
        "X-Forwarded-For",
        "X-Forwarded-Proto",
        "X-Forwarded-Host",
        "X-Forwarded-Prefix",
        "Forwarded",
        CdnCallerHeader,
    ];

    /// <summary>
    /// Adds the step. It runs ahead of everything that reads the caller, never after.
    /// </summary>
    public static IApplicationBuilder UseArrivalStep(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // The ranges are parsed once, when the pipeline is built; a malformed entry fails the
        // build, and later changes to the options are not seen.
        var edges = EdgeRangesOf(app.ApplicationServices.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApimOptions>>().Value);

        // The instance's state, told of every arrival on an entrance that has no caller.
        var state = app.ApplicationServices.GetRequiredService<ApimInstanceState>();

        return app.Use(async (context, next) =>
        {
            var headers = context.Request.Headers;
            var feature = context.Features.Get<EntranceConnectionFeature>();
            var observedFront = feature?.ProxiedBy;

            if (observedFront is { } proxiedBy)
            {
                // The caller is the one the proxy named; with none named, the proxy is the front.
                var caller = feature!.ProxiedCaller;
                // The proxy is the front only when it named no caller; a named caller leaves the
                // call with no front.
                IPAddress? fronting = caller is null ? proxiedBy : null;

                // A caller from an edge node's range is the node, not the caller: the caller is
                // the address the node put in its header, and a node that named none is the
                // front of a call with no caller.
                if (caller is not null && edges.Any(entry => entry.Contains(caller.Address)))
                {
                    // The header is read only for a caller inside an edge range; from anywhere
                    // else it is only removed. An absent or unparseable header leaves the node as
                    // front.
                    if (IPAddress.TryParse(headers[CdnCallerHeader].ToString(), out var name))
                    {
                        // The header carries only an address, so the port is 0.
                        caller = new IPEndPoint(EntranceConnection.Normalized(name), 0);
                    }
                    else
                    {
                        fronting = caller.Address;
                        caller = null;
                    }
                }

                // With no caller, the remote address is null, and later readers see a call with no
                // caller.
                context.Connection.RemoteIpAddress = caller?.Address;
                context.Connection.RemotePort = caller?.Port ?? 0;

                if (fronting is not null)
                {
                    context.Features.Set(new CallerFrontFeature(fronting));
                }
            }
            else if (feature?.Entrance is not null
                     && context.Connection.RemoteIpAddress is { } peer
                     && EntranceConnection.Normalized(peer) is { } edge
                     && edges.Any(range => range.Contains(edge)))
            {
                // A connection straight from an edge node to an entrance carries no caller of its
                // own: the node is its front.
                context.Connection.RemoteIpAddress = null;
                context.Connection.RemotePort = 0;
                context.Features.Set(new CallerFrontFeature(EntranceConnection.Normalized(peer)));
            }

            // Headers a caller could name itself by are never read past this step.
            foreach (var claim in s_callerClaims)
            {
                // Remove returns false for an absent header; that result is not needed.
                _ = headers.Remove(claim);
            }

            // An arrival on an entrance without a caller is recorded by the entrance's name.
            if (context.Connection.RemoteIpAddress is null && feature?.Entrance is { } entrance)
            {
                // This also covers arrivals whose remote address was null before this step.
                state.ArrivedWithoutCaller(entrance);
            }

            // The next step runs only after every caller-naming header is gone.
            await next();
        });
    }

    /// <summary>
    /// The parsed <see cref="ApimOptions.EdgeRanges"/> entries, each a network in CIDR notation.
    /// </summary>
    public static IPNetwork[] EdgeRangesOf(ApimOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // IPNetwork.Parse throws on an entry that is not CIDR notation.
        return [.. RangesOf(options).Select(range => IPNetwork.Parse(range))];
    }

    /// <summary>
    /// The entries themselves, each setting split at its commas.
    /// </summary>
    public static IEnumerable<string> RangesOf(ApimOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return (options.EdgeRanges ?? [])
            .SelectMany(entry => entry.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
