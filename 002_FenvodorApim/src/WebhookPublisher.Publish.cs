namespace Fenvodor.Apim;

using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using NATS.Client.Core;
using NATS.Client.JetStream;
using Fenvodor.Contracts;

public sealed partial class WebhookPublisher
{
    /// <summary>
    /// The payload limit assumed when the server advertises none.
    /// </summary>
    const int DefaultMaxPayload = 1_048_576;

    /// <summary>
    /// Publishes an admitted webhook request to its channel under a fresh receipt, and answers 202
    /// once the channel confirms storing it, or once it is sent to a pass-through channel. A request
    /// whose body and headers do not fit one message gets 413; one the channel does not confirm gets 503.
    /// </summary>
    public async Task PublishAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The endpoint reaches this step only once the subscription step has matched the request.
        var match = context.Features.Get<SubscriptionMatch>()
            ?? throw new InvalidOperationException("A webhook request is published only once it matched a subscription.");
        var target = match.Target;
        var headers = WebhookMessage.HeadersOf(context.Request, match, Guid.NewGuid().ToString("N"), _time.GetUtcNow());

        // The body shares one message with the headers; a body announced too large is not read.
        long most = _connection.ServerInfo?.MaxPayload is > 0 and var max ? max : DefaultMaxPayload;
        var headroom = most - RelayHeaders.SizeOf(headers);
        byte[] body;
        try
        {
            body = context.Request.ContentLength > headroom
                ? []
                : await RequestBody.ReadUpToAsync(context.Request.Body, headroom, context.RequestAborted);
        }
        catch (BadHttpRequestException refused) when (refused.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            // The body ran past the route table's stated size, or the server's own limit.
            await TooLargeAsync(context, target, RequestSize.TryParse(target.Table.MaxRequestSize, out _) ? $" ({target.Table.MaxRequestSize})" : string.Empty);
            return;
        }

        if (body.Length > headroom || context.Request.ContentLength > headroom)
        {
            await EventTooLargeAsync(context, target, most);
            return;
        }

        var started = Stopwatch.GetTimestamp();
        try
        {
            if (target.Version.ChannelPassThrough)
            {
                // No stream captures a pass-through channel's fan subject, so the message is only sent.
                await _connection.PublishAsync(WebhookMessage.SubjectOf(target), body, headers,
                    serializer: NatsRawSerializer<byte[]>.Default, cancellationToken: context.RequestAborted);
            }
            else
            {
                var ack = await _js.PublishAsync(
                    WebhookMessage.SubjectOf(target),
                    body,
                    serializer: NatsRawSerializer<byte[]>.Default,
                    headers: headers,
                    cancellationToken: context.RequestAborted);
                ack.EnsureSuccess();
            }
        }
        catch (Exception failure) when (failure is NatsException or TimeoutException
            || (failure is OperationCanceledException && !context.RequestAborted.IsCancellationRequested))
        {
            await UnavailableAsync(context, target, failure, started);
            return;
        }

        GatewayCall.Of(context).AddUpstreamTime(Stopwatch.GetElapsedTime(started),
            target.Version.ChannelPassThrough ? GatewayCall.UpstreamSent : GatewayCall.UpstreamStored);
        context.Response.StatusCode = StatusCodes.Status202Accepted;
    }
}
