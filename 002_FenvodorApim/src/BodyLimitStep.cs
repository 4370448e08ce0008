using Microsoft.AspNetCore.Http;
using Fenvodor.Acme;
using Yarp.ReverseProxy.Forwarder;

namespace Fenvodor.Apim;

/// <summary>Holds an oversized caller body to the published version's
/// <c>MaxRequestBodySize</c></summary>
public static class BodyLimitStep
{
    /// <summary>Invoke the operation</summary>
    /// <param name="context">The context</param>
    /// <param name="next">The next action</param>
    public static async System.Threading.Tasks.Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        System.ArgumentNullException.ThrowIfNull(context);
        System.ArgumentNullException.ThrowIfNull(next);

        // A declared Content-Length over the limit is refused before the upstream is reached; a body without a declared length is bounded by the forwarder's copy, whose refusal is answered below.
        if (LimitOf(context) is long limit && context.Request.ContentLength > limit)
        {
            // A missing Content-Length compares false above, so such a body goes on to the
            // forwarder. A refused body never reaches next.
            await TooLargeAsync(context, limit);

            return;
        }

        await next(context);

        // The forwarder's refusal of an oversized body is answered with the limit, as long as the response has not started.
        if (context.Response is { StatusCode: StatusCodes.Status413PayloadTooLarge, HasStarted: false, })
        {
            // Only the forwarder's client body error is rewritten. Any other 413, or one where no
            // limit applies, goes back as it was.
            if (context.GetForwarderErrorFeature() is { Error: ForwarderError.RequestBodyClient, })
            {
                if (LimitOf(context) is long declined)
                {
                    await TooLargeAsync(context, declined);
                }
            }
        }
    }

    // The route's own limit where it sets one, -1 meaning no limit; otherwise the server's limit for the request.
    private static long? LimitOf(HttpContext context)
    {
        var feature = context.GetReverseProxyFeature();

        if (feature.Route.Config.MaxRequestBodySize is { } limit)
        {
            // -1 comes back as null, so this step never refuses a body on such a route.
            return limit == -1 ? null : limit;
        }

        return context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>()?.MaxRequestBodySize;
    }

    /// <summary>
    /// The limit is grouped under the invariant culture, so 1048576 reads 1,048,576.
    /// </summary>
    private static System.Threading.Tasks.Task TooLargeAsync(HttpContext context, long limit) =>
        TypedResults.Text(
            System.FormattableString.Invariant($"The request body is over this API's limit of {limit:N0} bytes. Send a smaller body."),
            statusCode: StatusCodes.Status413PayloadTooLarge)
            .ExecuteAsync(context);
}
