/*
 * Runs as an OpenTelemetry log processor when each record ends, acting only on access-log records
 * that have a gateway call in the current request. It copies the record's attributes into a new
 * list, appends instance, gateway, project, environment and API fields, and writes the list back.
 * Which fields are added depends on whether the call resolved a target or only knows its gateway.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using OpenTelemetry;
using OpenTelemetry.Logs;
using Fenvodor.Apim;

namespace Fenvodor.Apim;

// Adds the gateway call's attributes to each access log record. Reads the gateway call left in
// HttpContext.Features and leaves the record as it is when there isn't one.
internal sealed class AccessLineFields(
    IHttpContextAccessor accessor,
    IOptions<ApimOptions> options) : BaseProcessor<LogRecord>
{
    private readonly string _instance = options.Value.InstanceName;
    /// <summary>
    /// An empty enrolment counts as absent, so the uid attribute is left out rather than written
    /// empty.
    /// </summary>
    private readonly string? _enrolment = options.Value.Enrolment is { Length: > 0 } enrolment ? enrolment : null;

    public override void OnEnd(LogRecord data)
    {
        // Records from other categories, or with no current HttpContext, give null here and are
        // returned unchanged.
        var call = data.CategoryName == "Fenvodor.Apim.AccessLog" ?
            accessor.HttpContext?.Features.Get<GatewayCall>() : null;
        if (call is null) return;

        // A record with null attributes starts from an empty list. The instance name is always
        // appended after the existing entries.
        List<KeyValuePair<string, object?>> attributes =
            [.. data.Attributes ?? [], new("fenvodor.apim.instance.name", _instance)];

        if (_enrolment is not null)
        {
            attributes.Add(new("fenvodor.apim.instance.uid", _enrolment));
        }

        if (call.Entrance is { } entrance)
        {
            attributes.Add(new("fenvodor.apim.entrance", entrance));
        }

        var target = call.Target;
        // With no resolved target, only gateway name, uid and Outcome are added, and only when the
        // gateway is known.
        if (target is null)
        {
            if (call.Gateway is { } gateway)
            {
                attributes.Add(new("fenvodor.gateway.name", gateway));
                attributes.Add(new("fenvodor.gateway.uid", call.GatewayUid));
                attributes.Add(new("Outcome", call.Outcome));
            }
        }
        else
        {
            attributes.AddRange([
                new("fenvodor.gateway.name", target.Table.Gateway),
                new("fenvodor.gateway.uid", target.Table.GatewayUid),
                new("fenvodor.project.name", target.Api.Project),
                new("fenvodor.project.uid", target.Api.ProjectUid),
                new("deployment.environment.name", target.Table.Environment),
                new("fenvodor.environment.uid", target.Table.EnvironmentUid),
                new("fenvodor.api.name", target.Api.Name),
                new("fenvodor.api.uid", target.Api.Uid),
                new("fenvodor.api.version", target.Version.Version),
                new("Outcome", call.Outcome)
            ]);

            if (call.Route is { } route)
            {
                attributes.Add(new("Route", route));
            }

            if (call.SubscriptionUid is { } subscription)
            {
                attributes.Add(new("fenvodor.apim.subscription.uid", subscription));
            }

            if (call.UpstreamTime is { } upstream)
            {
                // The cast drops the fraction, so 12.9 ms is logged as 12.
                attributes.Add(new("UpstreamMs", (long)upstream.TotalMilliseconds));
            }
        }

        // The whole list replaces the record's attributes, including the copied originals.
        data.Attributes = attributes;
    }
}
