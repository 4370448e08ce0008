using System;
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace Fenvodor.Apim;

/// <summary>
/// Echoes the request's trace context back as a `traceresponse` header, so an API
/// consumer can quote one identifier and anyone holding the trace finds the same
/// request - the APIM portal pattern (https://learn.microsoft.com/en-us/azure/api-management/api-management-troubleshoot-logs-correlation).
///
/// The header is written when the response starts, and is absent when the request
/// has no span. Its flags say whether the span is recorded.
/// </summary>
public static class TraceResponse
{
    public const string Header = "traceresponse";

    public static IApplicationBuilder UseTraceResponse(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        return app.Use((context, next) =>
        {
            // This is null when the request has no activity, and then no header is registered.
            var span = context.Features.Get<IHttpActivityFeature>()?.Activity;

            if (span != null)
            {
                // Headers cannot be set once the response has started, so the value is written at
                // that point. This overwrites any header of the same name set earlier.
                context.Response.OnStarting(() =>
                {
                    context.Response.Headers[Header] = ValueOf(span);

                    return System.Threading.Tasks.Task.CompletedTask;
                });
            }

            return next(context);
        });
    }

    /// <summary>
    /// The value follows the W3C descriptor - version, trace id, span id, flags, all
    /// lowercase hex - taken from the span the consumer's identifier is meant to find.
    /// </summary>
    public static string ValueOf(Activity span)
    {
        ArgumentNullException.ThrowIfNull(span);

        // The trace id is 32 hex characters and the span id is 16. With the dashes, a version and
        // flags, the value is always 55 characters, for example "00-<trace>-<span>-01" for a
        // recorded span.
        return $"00-{span.TraceId.ToHexString()}-{span.SpanId.ToHexString()}-{(span.Recorded ? "01" : "00")}";
    }
}
