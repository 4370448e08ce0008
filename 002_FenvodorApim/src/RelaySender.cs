/*
 * Relays an HTTP call being served here to another gateway over NATS and turns the reply back into
 * an HttpResponseMessage. SendAsync reads the served API version and its relay from the current
 * HttpContext and picks a timeout. It builds the relay header fields with Fields, adds the
 * request's headers, and reads the body only as far as the room the headers leave in one message.
 * It then offers the call to the relay's candidates one after another through AskAsync, which
 * listens on a reply subject before it publishes. Response converts the first reply, and the
 * Answer overloads build the failure answers; the _next counter is shared by all concurrent calls.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NATS.Client.Core;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// Sends a call that this instance received for a relayed API version to an instance of the gateway the version is relayed to. The call travels as a NATS request to each of that gateway's site enrolments in turn, until one of them has an instance that answers.
/// </summary>
public sealed class RelaySender
{
    private readonly INatsConnection _connection;
    private readonly IOptions<ApimOptions> _options;
    private readonly IHttpContextAccessor _requests;
    private readonly ILogger<RelaySender> _logger;
    private readonly IOptions<RelaySenderOptions> _timing;
    /// <summary>
    /// Round-robin cursor shared by all concurrent SendAsync calls and changed only through
    /// Interlocked; starting at -1 makes the first increment yield 0, so the first call starts at
    /// the first candidate.
    /// </summary>
    private int _next;

    public RelaySender(INatsConnection connection, IOptions<ApimOptions> options, IOptions<RelaySenderOptions> timing, IHttpContextAccessor requests, ILogger<RelaySender> logger)
    {
        _connection = connection;
        _options = options;
        _timing = timing;
        _requests = requests;
        _logger = logger;
        _next = -1;
    }

    /// <summary>
    /// The largest message of one relayed request or answer, in bytes, headers and body together: the payload limit the server advertises, at most a megabyte.
    /// </summary>
    public long MaxMessageBytes
    {
        get
        {
            var advertised = _connection.ServerInfo?.MaxPayload;
            // Falls back to 1 MiB when server info is not yet known or its MaxPayload is not
            // positive. An advertised 8388608 is capped to 1048576 on the next line, while an
            // advertised 65536 stays 65536.
            var ceiling = advertised is > 0 ? (int)advertised : 1024 * 1024;

            return Math.Min(ceiling, 1024 * 1024);
        }
    }

    /// <summary>
    /// Sends the call being served to an instance of the gateway its API version is relayed to and returns that instance's answer, or a failure answer when none takes it.
    /// </summary>
    internal async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Precondition: SendAsync must run inside the request pipeline, because the call's
        // description comes from the HttpContext and not from the request message.
        var context = _requests.HttpContext ?? throw new InvalidOperationException("A relayed call is sent while its request is served.");
        var gatewayCall = GatewayCall.Of(context);
        // The GatewayCall's own target is preferred, and the ServedApi feature is used only when
        // that target is absent.
        var target = gatewayCall.Target ?? context.Features.Get<ServedApi>() ?? throw new InvalidOperationException("A relayed call is sent once the call has reached an API version.");
        var relay = target.Version.Relay ?? throw new InvalidOperationException($"API version '{target.QualifiedName}@{target.Version.Version}' is not relayed.");
        // A positive timeout on the YARP route wins, and the options timeout covers a missing,
        // zero or negative one. The same value is sent as a header and bounds the wait for a
        // reply.
        var timeout = context.Features.Get<Yarp.ReverseProxy.Model.IReverseProxyFeature>()?.Route.Config.Timeout is { } timed && timed > TimeSpan.Zero
            ? timed
            : _timing.Value.Timeout;
        var fields = Fields(context, target, context.Features.Get<Yarp.ReverseProxy.Model.IReverseProxyFeature>()?.Route.Config.RouteId, timeout);

        RelayHeaders.Add(fields, request.Headers);
        if (request.Content is { } content)
        {
            RelayHeaders.Add(fields, content.Headers);
        }

        // A body whose announced length cannot fit beside the headers in one message is not read; such a call is refused as too large.
        var headroom = MaxMessageBytes - RelayHeaders.SizeOf(fields);
        byte[] body;
        try
        {
            // Example: with a 1048576-byte limit and 2000 bytes of fields, headroom is 1046576,
            // and a declared Content-Length of 2000000 skips the read entirely. A
            // BadHttpRequestException thrown while reading is answered with its own status code.
            body = request.Content is null || context.Request.ContentLength is { } served && served > headroom
                ? Array.Empty<byte>()
                : await RequestBody.ReadUpToAsync(context.Request.Body, headroom, cancellationToken);
        }
        catch (BadHttpRequestException refused)
        {
            return Answer(request, (HttpStatusCode)refused.StatusCode);
        }

        // Either condition refuses the call: a body read longer than headroom, or a declared
        // length above it, which is the case where the read was skipped.
        if (body.Length > headroom || context.Request.ContentLength is { } pending && pending > headroom)
        {
            _logger.LogInformation(
                "A call to API '{Api}' version '{Version}' on gateway '{Gateway}' was refused 413: with its headers it is larger than the {Limit} bytes one relayed call allows.",
                target.QualifiedName, target.Version.Version, target.Table.Gateway, MaxMessageBytes);

            return Answer(request, HttpStatusCode.RequestEntityTooLarge, string.Create(CultureInfo.InvariantCulture, $"The request is larger than one call to this API allows, which is {MaxMessageBytes:N0} bytes for the body and headers together. Send a smaller body or fewer headers."));
        }

        // A single start time covers all attempts, so every recorded upstream time is measured
        // from the first attempt.
        var asked = Stopwatch.GetTimestamp();
        // With no candidates the loop below does not run and the call ends as 502 with the "No
        // site enrolment is labelled" reason.
        var candidates = relay.Candidates;

        /*
         * Round-robin over the site enrolments, so that concurrent calls through one instance start at a different enrolment one after another.
         */
        var start = candidates.Length == 0 ? 0 : (int)((uint)Interlocked.Increment(ref _next) % (uint)candidates.Length);

        try
        {
            for (var attempt = 0; attempt < candidates.Length; attempt++)
            {
                // Example: with 3 candidates and start 2, the order is 2, 0, 1.
                var candidate = candidates[(start + attempt) % candidates.Length];

                try
                {
                    // A timeout returns null and ends the call as 504 at once without trying
                    // another candidate. Only NatsNoRespondersException moves on to the next one.
                    var answer = await AskAsync(candidate, fields, body, timeout, cancellationToken);

                    if (answer is not { } message)
                    {
                        /*
                         * Given up on, not refused: the request reached this enrolment but no instance behind it answered in time.
                         */
                        gatewayCall.AddUpstreamTime(Stopwatch.GetElapsedTime(asked), "timeout");
                        _logger.LogWarning(
                            "The site enrolment '{Candidate}' did not respond within {Timeout} s the call to API '{Api}' version '{Version}' that gateway '{Gateway}' relays to gateway '{Site}'.",
                            candidate, timeout.TotalSeconds, target.QualifiedName, target.Version.Version, target.Table.Gateway, relay.Gateway);

                        return Answer(request, HttpStatusCode.GatewayTimeout);
                    }

                    var response = Response(request, message);
                    // A relayed answer of 500 or above is still returned as it is, but its time is
                    // recorded as an error.
                    gatewayCall.AddUpstreamTime(Stopwatch.GetElapsedTime(asked), (int)response.StatusCode >= 500 ? "error" : "ok");

                    return response;
                }
                catch (NatsNoRespondersException)
                {
                    _logger.LogDebug("No APIM instance of site enrolment '{Candidate}' listens for relayed calls; the next enrolment of gateway '{Site}' is asked.", candidate, relay.Gateway);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            gatewayCall.AddUpstreamTime(Stopwatch.GetElapsedTime(asked), "canceled");
            throw;
        }

        // Reached only when there were no candidates or every candidate had no responders.
        gatewayCall.AddUpstreamTime(Stopwatch.GetElapsedTime(asked), "connect");
        _logger.LogWarning(
            "No APIM instance of gateway '{Site}' took the call to API '{Api}' version '{Version}' that gateway '{Gateway}' relays to it. {Candidates}",
            relay.Gateway, target.QualifiedName, target.Version.Version, target.Table.Gateway,
            candidates.Length == 0
                ? $"No site enrolment is labelled gateway={relay.Gateway}."
                : $"The site enrolments labelled with it, {string.Join(", ", candidates)}, have no instance listening; their sites' links may be down.");

        return Answer(request, HttpStatusCode.BadGateway);
    }

    private static NatsHeaders Fields(HttpContext context, ServedApi target, string? routeId, TimeSpan timeout)
    {
        // The route id is sent relative to this API version. With a qualifier Q, the id "Q/orders"
        // is sent as "orders", an id without that prefix is sent whole, and a null id is sent as
        // an empty string.
        var qualifier = target.Api.RouteQualifier(target.Table.GatewayUid, target.Version.Version) + "/";

        var fields = new NatsHeaders
        {
            ["Fenvodor-Relay-Sender"] = target.Table.GatewayUid,
            ["Fenvodor-Relay-Project"] = target.Api.ProjectUid,
            ["Fenvodor-Relay-Api"] = target.Api.Uid,
            ["Fenvodor-Relay-Version"] = target.Version.Version,
            ["Fenvodor-Relay-Route"] = routeId is null
                ? string.Empty
                : routeId.StartsWith(qualifier, StringComparison.Ordinal) ? routeId[qualifier.Length..] : routeId,
            ["Fenvodor-Relay-Method"] = context.Request.Method,
            ["Fenvodor-Relay-Path"] = context.Request.PathBase.Value + context.Request.Path.Value,
            ["Fenvodor-Relay-Host"] = context.Request.Host.ToUriComponent(),
            ["Fenvodor-Relay-Scheme"] = context.Request.Scheme,
            ["Fenvodor-Relay-Timeout-Ms"] = ((long)timeout.TotalMilliseconds).ToString(CultureInfo.InvariantCulture),
        };

        if (context.Request.QueryString.HasValue)
        {
            fields["Fenvodor-Relay-Query"] = context.Request.QueryString.Value;
        }

        if (context.Connection.RemoteIpAddress is { } remote)
        {
            fields["Fenvodor-Relay-Caller"] = (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();
        }

        // Subscription fields are added only when a SubscriptionMatch feature was set on this
        // request.
        if (context.Features.Get<SubscriptionMatch>() is { } matched)
        {
            fields["Fenvodor-Relay-Subscription"] = matched.Subscription.Name;
            fields["Fenvodor-Relay-Subscription-Uid"] = matched.Subscription.Uid;
        }

        return fields;
    }

    private async Task<NatsMsg<byte[]>?> AskAsync(string candidate, NatsHeaders fields, byte[] body, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var inbox = _connection.NewInbox();

        /*
         * The reply subject carries this instance's id, so the answer comes back to the instance that asked.
         */
        var replyPrefix = GatewayRelay.ReplyPrefix(candidate, _options.Value.InstanceId);
        // Only the last dot-separated token of the fresh inbox is kept as a unique suffix, so an
        // inbox ending ".xyz" gives the reply subject replyPrefix + ".xyz".
        var reply = replyPrefix + inbox[inbox.LastIndexOf('.')..];
        // The subscription exists before the publish, so a fast reply cannot be missed. MaxMsgs 1
        // ends it after the first reply, Timeout ends it empty, and ThrowIfNoResponders turns a
        // no-responders status into the exception SendAsync catches.
        await using var listening = await _connection.SubscribeCoreAsync(reply, null, NatsRawSerializer<byte[]>.Default, new NatsSubOpts { MaxMsgs = 1, Timeout = timeout, ThrowIfNoResponders = true }, cancellationToken);
        // Each attempt publishes its own copy of the fields rather than the set shared across
        // attempts.
        var fan = new NatsHeaders();
        foreach (var (key, values) in fields)
        {
            fan[key] = values;
        }

        await ((INatsClient)_connection).PublishAsync(GatewayRelay.SubjectFor(candidate), body, fan, reply, NatsRawSerializer<byte[]>.Default, cancellationToken: cancellationToken);
        // Returns the first reply. The loop ends without one when the subscription times out,
        // which gives the null that SendAsync maps to 504.
        await foreach (var msg in listening.Msgs.ReadAllAsync(cancellationToken))
        {
            return msg;
        }

        return default;
    }

    private static HttpResponseMessage Response(HttpRequestMessage request, NatsMsg<byte[]> answer)
    {
        // NumberStyles.None rejects signs and whitespace, so "204" gives 204 while "-1", " 200",
        // "700" or a missing header give 502.
        var status = answer.Headers is { } headers
            && headers.TryGetValue("Fenvodor-Relay-Status", out var statusValue)
            && int.TryParse(statusValue.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            && parsed is >= 100 and < 600
                ? parsed
                : 502;

        var response = new HttpResponseMessage((HttpStatusCode)status)
        {
            RequestMessage = request,
            Content = new ByteArrayContent(answer.Data ?? Array.Empty<byte>()),
        };

        // Only headers that RelayHeaders.Travels accepts are copied, and values that are not
        // strings are dropped. A name the response headers reject, such as Content-Type, is added
        // to the content headers instead.
        foreach (var (name, values) in answer.Headers ?? new NatsHeaders())
        {
            if (!RelayHeaders.Travels(name))
            {
                continue;
            }

            var all = values.OfType<string>().ToArray();
            if (!response.Headers.TryAddWithoutValidation(name, all))
            {
                response.Content.Headers.TryAddWithoutValidation(name, all);
            }
        }

        return response;
    }

    private static HttpResponseMessage Answer(HttpRequestMessage request, HttpStatusCode status)
    {
        // Failure answers carry an empty body, so only the status tells the caller what went
        // wrong.
        return new HttpResponseMessage(status) { RequestMessage = request, Content = new ByteArrayContent(Array.Empty<byte>()) };
    }

    private static HttpResponseMessage Answer(HttpRequestMessage request, HttpStatusCode status, string sentence)
    {
        // The sentence becomes a plain-text body, which is used for the 413 refusal.
        return new HttpResponseMessage(status) { RequestMessage = request, Content = new StringContent(sentence) };
    }
}
