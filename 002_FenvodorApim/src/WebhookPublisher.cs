/*
 * Holds a JetStream context built over the NATS connection, together with the error answers given
 * while receiving a webhook. On failure, it records the time spent since a Stopwatch timestamp,
 * logs a warning naming the API, environment and channel, and answers 503. A body over the limit
 * gets a 413 plain-text answer instead.
 */
namespace Fenvodor.Apim;

using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Mime;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.JetStream;
using Fenvodor.Contracts;

/// <summary>
/// The receiving end of a webhook: publishes what a request carries to the channel its API
/// names, and answers 503 when the channel does not confirm storing it.
/// </summary>
public sealed partial class WebhookPublisher
{
    readonly NatsJSContext _js;
    INatsConnection _connection;
    TimeProvider _time;
    ILogger<WebhookPublisher> _logger;

    public WebhookPublisher(INatsConnection connection, TimeProvider time, ILogger<WebhookPublisher> logger)
    {
        _connection = connection;
        _time = time;
        _logger = logger;
        _js = new NatsJSContext(_connection);
    }

    /// <summary>
    /// started is a Stopwatch timestamp. The elapsed time is booked as upstream time labelled
    /// "unavailable" before the 503 text is written.
    /// </summary>
    async Task UnavailableAsync(HttpContext context, ServedApi target, Exception failure, long started)
    {
        GatewayCall.Of(context).AddUpstreamTime(Stopwatch.GetElapsedTime(started), "unavailable");

        _logger.LogWarning(
            failure,
            "A request to the webhook '{Api}' in environment '{Environment}' got 503 because channel '{Channel}' did not confirm storing it. The sender is expected to send it again.",
            target.QualifiedName, target.Table.Environment, target.Version.Channel);

        await TypedResults.Text(
                "Couldn't store the request. Send it again later.",
                statusCode: StatusCodes.Status503ServiceUnavailable)
            .ExecuteAsync(context);
    }

    /// <summary>
    /// The limit is formatted with invariant group separators, so 1048576 yields " (1,048,576 bytes
    /// for the body and headers together)".
    /// </summary>
    static Task EventTooLargeAsync(HttpContext context, ServedApi target, long most)
        => TooLargeAsync(context, target, " (" + most.ToString("N0", CultureInfo.InvariantCulture) + " bytes for the body and headers together)");

    /// <summary>
    /// The limit text is appended right after "accepts", so it must start with a space or be empty.
    /// </summary>
    static Task TooLargeAsync(HttpContext context, ServedApi target, string limit)
        => TypedResults.Text(
                $"The request body is larger than the webhook '{target.QualifiedName}' accepts{limit}. Send a smaller body.",
                statusCode: StatusCodes.Status413PayloadTooLarge)
            .ExecuteAsync(context);
}
