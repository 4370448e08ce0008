using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Fenvodor.Contracts;

namespace Fenvodor.Apim;

/// <summary>Keeps the caller's cookies from an upstream the version does not
/// opt into</summary>
/// <remarks>A caller's Cookie header carries the caller's own credentials, so it
/// is withheld from the upstream unless the route's metadata says cookies are
/// forwarded.</remarks>
public static class CallerCookiesStep
{
    /// <summary>Invoke the operation</summary>
    /// <param name="context">The context</param>
    /// <param name="next">The next action</param>
    public static System.Threading.Tasks.Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        System.ArgumentNullException.ThrowIfNull(context);
        System.ArgumentNullException.ThrowIfNull(next);

        // The route's metadata decides whether cookies go upstream.
        if (!ApiVersionSpec.Forwards(context.GetReverseProxyFeature()!.Route.Config.Metadata, "fenvodor-forward-cookies"))
        {
            // The header is removed before next runs, so the forwarder further down has no Cookie
            // header to copy. Without an opt-in in the metadata, the cookies are withheld.
            context.Request.Headers.Remove(HeaderNames.Cookie);
        }

        return next(context);
    }
}
