using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Yarp.ReverseProxy.Forwarder;

namespace Fenvodor.Apim;

/// <summary>
/// Writes the security headers onto the responses the gateway produces itself.
/// Responses forwarded from an upstream are left as the upstream sent them.
/// </summary>
public static class OwnReplyHeaders
{
    public const string ContentTypeOptions = "nosniff";
    public const string ReferrerPolicy = "no-referrer";
    public const string PermissionsPolicy = "camera=(), microphone=(), geolocation=(), payment=()";

    public static IApplicationBuilder UseOwnReplyHeaders(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        return app.Use(
            (context, next) =>
            {
                // Decided when the response starts, once it is known whether an upstream answered.
                context.Response.OnStarting(() =>
                {
                    // An upstream outcome of "error" still counts as forwarded when the forwarder
                    // reported no error of its own. Any forwarder error makes the reply the
                    // gateway's own, so it gets these headers.
                    if (!Forwarded(context))
                    {
                        AddTo(context.Response.Headers);
                    }

                    return Task.CompletedTask;
                });

                // The callback is registered before next runs, so it is in place before any later
                // step can start the response.
                return next(context);
            });
    }

    /// <summary>
    /// The indexer overwrites, so a value set earlier for any of these headers is replaced.
    /// </summary>
    public static void AddTo(IDictionary<string, StringValues> headers)
    {
        ArgumentNullException.ThrowIfNull(headers);

        headers["X-Content-Type-Options"] = ContentTypeOptions;
        headers["Referrer-Policy"] = ReferrerPolicy;

        // A machine endpoint: every browser feature is denied.
        headers["Permissions-Policy"] = PermissionsPolicy;
    }

    /// <summary>
    /// Whether the response came from an upstream that answered without a forwarder error.
    /// </summary>
    internal static bool Forwarded(HttpContext context) =>
        context.Features.Get<GatewayCall>()?.UpstreamOutcome is "ok" or "error"
        && context.Features.Get<IForwarderErrorFeature>()?.Error is null or ForwarderError.None;
}
