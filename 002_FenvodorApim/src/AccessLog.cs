using System.Diagnostics;
using Microsoft.AspNetCore.Http.Features;

namespace Fenvodor.Apim;

/// <summary>
/// The access log: one line per call, written once the call has been answered, with the call's
/// record completed and measured.
/// </summary>
public static class AccessLog
{
    /// <summary>The log category of the access lines; <see cref="AccessLineFields"/> adds the call's fields to it.</summary>
    public const string Category = "Fenvodor.Apim.AccessLog";

    /// <summary>Logs and measures every call that passes through the steps after this one.</summary>
    public static IApplicationBuilder UseAccessLog(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Resolved while the pipeline is built, so the metrics' gauges exist before the first call.
        var metrics = app.ApplicationServices.GetRequiredService<ApimMetrics>();
        var logger = app.ApplicationServices.GetRequiredService<ILoggerFactory>().CreateLogger(Category);

        return app.Use(async (context, next) =>
        {
            var started = Stopwatch.GetTimestamp();
            var call = GatewayCall.Of(context);
            var body = context.Response.Body;
            var counted = new CountingStream(body);
            context.Response.Body = counted;

            try
            {
                await next(context);
            }
            catch when (!context.Response.HasStarted)
            {
                // The server answers a call that failed before its response started with 500, so it is logged so.
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                throw;
            }
            finally
            {
                context.Response.Body = body;
                // A call the gate never saw, such as one the entrance step answered, still names its entrance.
                call.Entrance ??= context.Features.Get<EntranceConnectionFeature>()?.Entrance;

                var elapsed = Stopwatch.GetElapsedTime(started);
                var route = Write(logger, metrics, context, call, elapsed, counted.Written, sender: null);

                // The span is named by the matched route's pattern rather than the concrete path.
                if (context.Features.Get<IHttpActivityFeature>()?.Activity is { } activity)
                {
                    activity.DisplayName = $"{call.Method} {route}";
                }
            }
        });
    }

    /// <summary>Logs and measures a call another site relayed to this one, served in memory.</summary>
    public static void WriteRelayed(ILogger accessLog, ApimMetrics metrics, HttpContext context, GatewayCall call, TimeSpan elapsed, long responseBytes, string sender)
    {
        ArgumentNullException.ThrowIfNull(accessLog);
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(call);

        Write(accessLog, metrics, context, call, elapsed, responseBytes, sender);
    }

    private static string Write(ILogger logger, ApimMetrics metrics, HttpContext context, GatewayCall call, TimeSpan elapsed, long responseBytes, string? sender)
    {
        var route = call.Complete(context, elapsed);
        var path = context.Request.Path.Value ?? "/";

        metrics.Record(call);
        metrics.RecordUnmatched(call, context.Request.Host.Host, path);

        // The path is logged without its query, which may carry a credential.
        if (sender is null)
        {
            logger.LogInformation(
                "{Method} {Host}{Path} answered {Status} in {ElapsedMs} ms with {ResponseBytes} bytes.",
                call.Method, context.Request.Host.Value, path, call.Status, (long)elapsed.TotalMilliseconds, responseBytes);
        }
        else
        {
            logger.LogInformation(
                "{Method} {Host}{Path} relayed from {Sender} answered {Status} in {ElapsedMs} ms with {ResponseBytes} bytes.",
                call.Method, context.Request.Host.Value, path, sender, call.Status, (long)elapsed.TotalMilliseconds, responseBytes);
        }

        return route;
    }
}
