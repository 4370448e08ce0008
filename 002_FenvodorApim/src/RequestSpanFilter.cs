using System.Diagnostics;
using OpenTelemetry;

namespace Fenvodor.Apim;

/// <summary>
/// Keeps the traces of API calls only: a server span that was never marked as reaching an API -
/// a probe, a metrics scrape, a call that matched nothing - is un-recorded before the exporter
/// after this processor sees it.
/// </summary>
public sealed class RequestSpanFilter : BaseProcessor<Activity>
{
    /// <summary>Tags a call's span with the API and version it reached, which also marks it to be kept.</summary>
    public static void Mark(Activity? activity, ServedApi target)
    {
        ArgumentNullException.ThrowIfNull(target);

        if (activity is null)
        {
            return;
        }

        activity.SetTag("deployment.environment.name", target.Table.Environment);
        activity.SetTag("fenvodor.gateway.name", target.Table.Gateway);
        activity.SetTag("fenvodor.gateway.uid", target.Table.GatewayUid);
        activity.SetTag(ApimMetrics.ApiAttribute, target.Api.Name);
        activity.SetTag(ApimMetrics.ApiUidAttribute, target.Api.Uid);
        activity.SetTag(ApimMetrics.ApiVersionAttribute, target.Version.Version);
    }

    /// <inheritdoc />
    public override void OnEnd(Activity data)
    {
        // The API's uid is the mark; an exporter passes over a span that is not recorded.
        if (data.Kind == ActivityKind.Server && data.GetTagItem(ApimMetrics.ApiUidAttribute) is null)
        {
            data.ActivityTraceFlags &= ~ActivityTraceFlags.Recorded;
        }
    }
}
