namespace Fenvodor.Apim;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Fenvodor.Contracts;

/// <summary>
/// The gateway's receiving end for a webhook, matching the path under the API's prefix and
/// version. The route table's stated request size and the subscription check come first,
/// then the subscription limits and the publish to the channel the API names.
/// </summary>
public sealed class WebhookEndpoint
{
    public const string Pattern = "/{prefix}/{version}/{**rest}";

    const string PrefixRoute = "prefix";
    const string VersionRoute = "version";

    ServedRouteTables _served;
    SubscriptionFilter _filter;

    public WebhookEndpoint(ServedRouteTables served, SubscriptionFilter filter)
    {
        _served = served;
        _filter = filter;
    }

    /// <summary>
    /// Maps the webhook endpoint after every other endpoint of the application, with the
    /// subscription check, the subscription limits and the publish in that order.
    /// </summary>
    public static IEndpointConventionBuilder Map(IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        var webhooks = endpoints.ServiceProvider.GetRequiredService<WebhookEndpoint>();

        // The steps run in the order they are added; each step calls the next only when the
        // request should go on.
        var app = endpoints.CreateApplicationBuilder();
        app.Use(webhooks.AdmitAsync);
        app.Use(endpoints.ServiceProvider.GetRequiredService<SubscriptionLimitStep>().InvokeAsync);
        app.Run(endpoints.ServiceProvider.GetRequiredService<WebhookPublisher>().PublishAsync);

        // The pattern catches any path of three or more segments. The highest order value makes it
        // the last candidate, so every other endpoint of the application matches first.
        return endpoints.Map(Pattern, app.Build()).WithOrder(int.MaxValue);
    }

    async Task AdmitAsync(HttpContext context, RequestDelegate next)
    {
        var prefix = context.Request.RouteValues[PrefixRoute] as string ?? string.Empty;
        var version = context.Request.RouteValues[VersionRoute] as string ?? string.Empty;

        var target = _served.WebhookOf(context.Request.Host.Host, prefix, version);

        if (target is null)
        {
            // No webhook served for this host, prefix and version; nothing further runs.
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // The route table's stated size becomes the body limit where the server still lets
        // it be changed.
        if (RequestSize.TryParse(target.Table.MaxRequestSize, out var stated)
            && context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
        {
            // The feature turns read-only once the body has begun to be read. A size that does not
            // parse leaves the server's default limit in place.
            limit.MaxRequestBodySize = stated;
        }

        // Without a match the request ends here, and neither the limits nor the publish run.
        if (await _filter.MatchAsync(context, target) is not null)
        {
            await next(context);
        }
    }
}
