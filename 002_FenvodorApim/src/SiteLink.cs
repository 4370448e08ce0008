using System.Text.Json;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// The site's request and reply channel with the platform, over the gateway's message server connection.
/// </summary>
/// <remarks>
///     A request is the camelCase JSON of the request record, sent as a NATS request on the subject given. The
///     platform answers with the JSON of the reply record, or refuses with an empty body and the header
///     <see cref="CodeHeader"/> (a short code), with <see cref="ErrorHeader"/> saying why. No responder, no reply
///     in time, or a connection failure makes the answer <see cref="SiteLinkAnswer{TReply}.Unreachable"/>.
/// </remarks>
public sealed class SiteLink(INatsConnection connection, ILogger<SiteLink> logger)
{
    /// <summary>The reply header carrying the code of a refusal.</summary>
    public const string CodeHeader = "Fenvodor-Code";

    /// <summary>The reply header saying why the platform refused.</summary>
    public const string ErrorHeader = "Fenvodor-Error";

    /// <summary>Asks the platform and reads its answer.</summary>
    /// <exception cref="WireException">The platform answered with something that is not the reply's JSON.</exception>
    public async Task<SiteLinkAnswer<TReply>> RequestAsync<TRequest, TReply>(string subject, TRequest request, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(request, FenvodorJson.Lenient);
        NatsMsg<byte[]> reply;
        try
        {
            // The reply's wait is the connection's request timeout.
            reply = await connection.RequestAsync(subject, body, requestSerializer: NatsRawSerializer<byte[]>.Default,
                replySerializer: NatsRawSerializer<byte[]>.Default, replyOpts: new NatsSubOpts { ThrowIfNoResponders = true },
                cancellationToken: cancellationToken);
        }
        catch (NatsNoRespondersException)
        {
            return Unreachable<TReply>(subject, "nothing of the platform listens on " + subject);
        }
        catch (NatsNoReplyException)
        {
            return Unreachable<TReply>(subject, "the platform did not answer on " + subject + " in time");
        }
        catch (Exception ex) when (ex is NatsException or TimeoutException && !cancellationToken.IsCancellationRequested)
        {
            return Unreachable<TReply>(subject, ex.Message);
        }

        if (reply.HasNoResponders)
        {
            return Unreachable<TReply>(subject, "nothing of the platform listens on " + subject);
        }

        // A refusal is told by its code alone; any body it carries is ignored.
        if (reply.Headers is { } headers && headers.TryGetValue(CodeHeader, out var code) && code.ToString() is { Length: > 0 } refused)
        {
            var error = headers.TryGetValue(ErrorHeader, out var why) && why.ToString() is { Length: > 0 } text ? text : null;
            return new SiteLinkAnswer<TReply>(default, refused, error, false);
        }

        try
        {
            // A JSON null is as unreadable as a broken document.
            var value = reply.Data is { Length: > 0 } data ? JsonSerializer.Deserialize<TReply>(data, FenvodorJson.Lenient) : default;
            return value is null
                ? throw new WireException($"The platform answered on {subject} with an empty reply.")
                : new SiteLinkAnswer<TReply>(value, null, null, false);
        }
        catch (JsonException ex)
        {
            throw new WireException($"The platform's reply on {subject} could not be read: {ex.Message}", ex);
        }
    }

    SiteLinkAnswer<TReply> Unreachable<TReply>(string subject, string error)
    {
        logger.LogDebug("The platform could not be reached on {Subject}: {Error}", subject, error);
        return new SiteLinkAnswer<TReply>(default, null, error, true);
    }
}

/// <summary>What the platform answered over the site's link.</summary>
/// <param name="Reply">The platform's reply, when it answered.</param>
/// <param name="Code">The code of the platform's refusal, when it refused.</param>
/// <param name="Error">Why it refused, or why it could not be reached.</param>
/// <param name="Unreachable">Whether the platform could not be reached.</param>
public sealed record SiteLinkAnswer<TReply>(TReply? Reply, string? Code, string? Error, bool Unreachable);
