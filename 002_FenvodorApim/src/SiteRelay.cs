using System.Diagnostics;
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using NATS.Client.Core;
using Fenvodor.Contracts.Wire;
using Yarp.ReverseProxy;
using Yarp.ReverseProxy.Forwarder;
using Yarp.ReverseProxy.Model;

namespace Fenvodor.Apim;

/// <summary>
/// Answers API calls other sites relay to this one over NATS. The named gateway serves the call through its own yarp route into an in-memory context,
/// and the buffered response travels back as the reply. A response too large for one reply is refused with 502 and the reason `answer_too_large`;
/// a call that no admission or route of that gateway and version takes is refused with 404.
/// </summary>
public sealed class SiteRelay
{
    /// <summary>
    /// The cap on one reply. A server max_payload of 8 MiB still gives 1,048,576 bytes, one of
    /// 65,536 gives 65,536, and an unknown or zero max_payload gives 1,048,576.
    /// </summary>
    private const int DefaultMaxPayload = 1_048_576;

    private readonly INatsConnection connection;
    private readonly ServedRouteTables served;
    private readonly IProxyStateLookup proxy;
    private readonly IHttpForwarder forwarder;
    private readonly IHttpContextAccessor requests;
    private readonly IServiceProvider services;
    private readonly ApimMetrics metrics;
    private readonly ILogger<SiteRelay> logger;
    private readonly ILogger _accessLog;

    public SiteRelay(
        INatsConnection connection,
        ServedRouteTables served,
        IProxyStateLookup proxy,
        IHttpForwarder forwarder,
        IHttpContextAccessor requests,
        IServiceProvider services,
        ApimMetrics metrics,
        ILoggerFactory loggers,
        ILogger<SiteRelay> logger)
    {
        this.connection = connection;
        this.served = served;
        this.proxy = proxy;
        this.forwarder = forwarder;
        this.requests = requests;
        this.services = services;
        this.metrics = metrics;
        this.logger = logger;
        this._accessLog = loggers.CreateLogger("Fenvodor.Apim.AccessLog");
    }

    /// <summary>
    /// The most one reply may carry: the server's `max_payload`, at most 1 MiB.
    /// </summary>
    public long MaxMessageBytes => Math.Min(this.connection.ServerInfo?.MaxPayload is > 0 and var max ? max : DefaultMaxPayload, DefaultMaxPayload);

    /// <summary>
    /// Answers one call relayed to this site, unless it brought no subject to reply to.
    /// </summary>
    public async Task AnswerAsync(NatsMsg<byte[]> message, CancellationToken stopping)
    {
        var reply = message.ReplyTo;

        // With no reply subject, the call is dropped before it is served, so the upstream never
        // sees it.
        if (reply is not { Length: > 0 })
        {
            return;
        }

        // Anything but a shutdown cancellation is logged and swallowed, so no reply goes out. This
        // includes the call's own deadline expiring. A cancellation caused by stopping propagates.
        try
        {
            var (status, headers, body) = await this.ServeAsync(message, stopping);

            // Stamped last, so nothing the upstream said can set it.
            headers["Fenvodor-Relay-Status"] = status.ToString(CultureInfo.InvariantCulture);

            // Headers count against max_payload as well as the body. With a limit of 1,048,576, a
            // 1,048,000-byte body and 700 bytes of headers make 1,048,700, so the reply is
            // refused.
            if (RelayHeaders.SizeOf(headers) + body.Length > this.MaxMessageBytes)
            {
                this.logger.LogWarning(
                    "The upstream's reply to a call relayed from {Sender} is larger than the {Limit} bytes one reply allows, so the hub gets 502.",
                    this.SenderOf(message),
                    this.MaxMessageBytes);

                // This replaces every upstream header, including the status stamped above, so the
                // reply carries 502 only.
                headers = Refusal(502, "answer_too_large");
                body = [];
            }

            await this.connection.PublishAsync(
                reply,
                body,
                headers,
                serializer: NatsRawSerializer<byte[]>.Default,
                cancellationToken: stopping);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !stopping.IsCancellationRequested)
        {
            this.logger.LogWarning(
                exception,
                "A call relayed from {Sender} got no reply; the hub replies to its caller when its wait ends.",
                this.SenderOf(message));
        }
    }

    /// <summary>
    /// Refusals return an empty body. Admission is checked before the route, so a sender without an
    /// admission learns nothing about routes.
    /// </summary>
    private async Task<(int Status, NatsHeaders Headers, byte[] Body)> ServeAsync(NatsMsg<byte[]> message, CancellationToken stopping)
    {
        var sender = Field(message, "Fenvodor-Relay-Sender");
        var project = Field(message, "Fenvodor-Relay-Project");
        var api = Field(message, "Fenvodor-Relay-Api");
        var version = Field(message, "Fenvodor-Relay-Version");
        var route = Field(message, "Fenvodor-Relay-Route");

        // The sender, project, API and version must all equal one admission exactly. Missing
        // headers compare as empty strings.
        if (this.Admitting(sender, project, api, version) is not { Target: { } target, Key: { } admission })
        {
            this.logger.LogWarning(
                "A call of version '{Version}' of the API of ID {Api} relayed from {Sender} was refused: no gateway this site serves takes that API version's relayed calls from it.",
                version,
                api,
                this.SenderOf(message));

            return (404, Refusal(404, "not_admitted"), []);
        }

        var method = Field(message, "Fenvodor-Relay-Method");
        var path = Field(message, "Fenvodor-Relay-Path");
        // This is the yarp route ID: the version's route qualifier for this gateway and the
        // relayed route name, joined by '/'.
        var name = string.Join('/', target.Api.RouteQualifier(target.Table.GatewayUid, version), route);

        // A route that is missing, has no cluster, or does not take the method and path is refused
        // alike.
        if (this.proxy.TryGetRoute(name, out var yarpRoute) is not true ||
            yarpRoute.Cluster is not { } cluster ||
            Matched(yarpRoute, method, path) is not { } values)
        {
            this.logger.LogWarning(
                "A call of '{Api}@{Version}' relayed from gateway '{Sender}' was refused: route '{Route}' of gateway '{Gateway}' does not take {Method} {Path}.",
                target.QualifiedName,
                version,
                admission,
                route,
                target.Table.Gateway,
                method,
                path);

            return (404, Refusal(404, "no_route"), []);
        }

        // Either shutdown or the call's deadline cancels the exchange.
        using var walk = CancellationTokenSource.CreateLinkedTokenSource(stopping);

        // The deadline the hub's wait ends at, so the in-memory exchange never outlives it.
        if (long.TryParse(Field(message, "Fenvodor-Relay-Timeout-Ms"), NumberStyles.None, CultureInfo.InvariantCulture, out var milliseconds) &&
            milliseconds > 0)
        {
            // Without a positive whole number of milliseconds, only shutdown ends the exchange.
            // NumberStyles.None rejects signs, spaces and separators.
            walk.CancelAfter(TimeSpan.FromMilliseconds(milliseconds));
        }

        var context = this.Context(message, target, values, walk.Token);
        var call = GatewayCall.Reach(context, target);

        call.Gateway = target.Table.Gateway;
        call.GatewayUid = target.Table.GatewayUid;
        call.Route = route;

        // The subscription whose key the caller presented, when it presented one.
        call.Subscription = Field(message, "Fenvodor-Relay-Subscription") is { Length: > 0 } label ? label : null;
        call.SubscriptionUid = Field(message, "Fenvodor-Relay-Subscription-Uid") is { Length: > 0 } uid ? uid : null;

        // The elapsed time covers forwarding and copying the headers.
        var started = Stopwatch.GetTimestamp();

        // The reply is bounded as the forwarder writes it, not by measuring a copy afterwards.
        using var replied = new Bounded(this.MaxMessageBytes);
        // This must be set before forwarding, so the forwarder writes into the bounded buffer.
        context.Response.Body = replied;
        // Code reading the accessor during forwarding sees the relayed context. It is cleared in
        // the finally block.
        this.requests.HttpContext = context;

        try
        {
            var destinations = cluster.DestinationsState.AvailableDestinations;
            // When no destination is available, every destination is tried instead, so a call is
            // still attempted while all are marked down.
            var reachable = destinations is { Count: > 0 } ? destinations : cluster.DestinationsState.AllDestinations;

            // A cluster with no destinations at all answers 503 without forwarding.
            if (reachable.Count is 0)
            {
                context.Response.StatusCode = 503;
                OwnReplyHeaders.AddTo(context.Response.Headers);
            }
            else
            {
                // The pick is uniform at random; the cluster's load-balancing policy is not
                // consulted.
                var destination = reachable[Random.Shared.Next(reachable.Count)];

                await this.forwarder.SendAsync(
                    context,
                    destination.Model.Config.Address,
                    cluster.Model.HttpClient,
                    cluster.Model.Config.HttpRequest ?? ForwarderRequestConfig.Empty,
                    yarpRoute.Transformer,
                    context.RequestAborted);

                if (OwnReplyHeaders.Forwarded(context) is false)
                {
                    OwnReplyHeaders.AddTo(context.Response.Headers);
                }
            }

            var headers = new NatsHeaders();

            foreach (var (name2, values2) in context.Response.Headers)
            {
                if (RelayHeaders.Travels(name2))
                {
                    RelayHeaders.Append(headers, name2, values2);
                }
            }

            return (context.Response.StatusCode, headers, replied.ToArray());
        }
        finally
        {
            // This runs on success, failure and cancellation alike, with the bytes written so far.
            AccessLog.WriteRelayed(this._accessLog, this.metrics, context, call, Stopwatch.GetElapsedTime(started), replied.Length, admission);
            this.requests.HttpContext = null;
        }
    }

    /// <summary>
    /// The served API version whose table admits the sender's relayed calls to it, together with the sender's name.
    /// </summary>
    private (ServedApi Target, string Key)? Admitting(string? senderUid, string? projectUid, string? apiUid, string? version)
    {
        // The first table whose admission matches and which serves that API version wins. An
        // admission in a table that lacks the version is passed over.
        foreach (var table in this.served.Tables.Values)
        {
            if (table.RelayAdmissions.FirstOrDefault(admission =>
                    admission.SenderUid == senderUid &&
                    admission.ProjectUid == projectUid &&
                    admission.ApiUid == apiUid &&
                    admission.Version == version) is { } admission)
            {
                if (table.Apis.FirstOrDefault(candidate => candidate.ProjectUid == projectUid && candidate.Uid == apiUid) is { } entry &&
                    entry.Versions.FirstOrDefault(candidate => candidate.Version == version) is { } selected)
                {
                    return (new ServedApi(table, entry, selected), admission.Sender);
                }
            }
        }

        return default;
    }

    /// <summary>
    /// The relayed request as an in-memory HTTP context.
    /// </summary>
    private DefaultHttpContext Context(NatsMsg<byte[]> message, ServedApi target, RouteValueDictionary values, CancellationToken aborted)
    {
        // A message with no data is served with an empty body.
        var body = message.Data ?? [];

        var context = new DefaultHttpContext
        {
            RequestServices = this.services,

            // The deadline the call brought.
            RequestAborted = aborted,
        };

        // The request line as the hub relayed it; a header that does not travel is left out.
        context.Request.Method = Field(message, "Fenvodor-Relay-Method") is { Length: > 0 } method ? method : HttpMethods.Get;
        context.Request.Scheme = Field(message, "Fenvodor-Relay-Scheme") is { Length: > 0 } scheme ? scheme : Uri.UriSchemeHttps;
        // The host falls back to the table's first hostname, then to "localhost".
        context.Request.Host = new HostString(Field(message, "Fenvodor-Relay-Host") is { Length: > 0 } host ? host : target.Table.Hostnames.FirstOrDefault() ?? "localhost");
        context.Request.Path = new PathString(Field(message, "Fenvodor-Relay-Path") is { Length: > 0 } path ? path : "/");
        context.Request.QueryString = Field(message, "Fenvodor-Relay-Query") is { Length: > 0 } query ? new QueryString(query) : QueryString.Empty;
        context.Request.Protocol = HttpProtocol.Http11;

        context.Request.RouteValues = values;

        // Each header name arrives once with all its values, so assigning keeps every value.
        foreach (var (name, value) in message.Headers ?? new NatsHeaders())
        {
            if (RelayHeaders.Travels(name))
            {
                context.Request.Headers[name] = value;
            }
        }

        context.Request.Body = new MemoryStream(body, writable: false);

        // An empty body without a content type is forwarded as bodiless.
        context.Request.ContentLength = body.Length is 0 && context.Request.Headers.ContentType.Count is 0 ? null : body.Length;
        // Any non-empty body counts as a body, whatever the method.
        context.Features.Set<IHttpRequestBodyDetectionFeature>(new RelayedBody(body.Length is not 0));

        // The caller's address as the hub read it, when it had one.
        context.Connection.RemoteIpAddress = IPAddress.TryParse(Field(message, "Fenvodor-Relay-Caller"), out var caller) ? caller : null;

        return context;
    }

    /// <summary>
    /// Only methods and the path template are checked. An empty method list takes any method
    /// (compared case-insensitively). An empty template takes any path and yields no values. The
    /// template "/items/{id}" on "/items/7" yields id = 7.
    /// </summary>
    private static RouteValueDictionary? Matched(RouteModel route, string method, string path)
    {
        var match = route.Config.Match;

        if (match.Methods is { Count: > 0 } methods && methods.Contains(method, StringComparer.OrdinalIgnoreCase) is false)
        {
            return null;
        }

        var values = new RouteValueDictionary();

        if (match.Path is { Length: > 0 } template &&
            TemplateParser.Parse(template) is var parsed &&
            new TemplateMatcher(parsed, new RouteValueDictionary()).TryMatch(path, values) is false)
        {
            return null;
        }

        return values;
    }

    /// <summary>
    /// A refusal carries only its status, its reason and this site's own reply headers.
    /// </summary>
    private static NatsHeaders Refusal(int status, string reason)
    {
        var headers = new NatsHeaders
        {
            ["Fenvodor-Relay-Status"] = status.ToString(CultureInfo.InvariantCulture),
            ["Fenvodor-Relay-Refused"] = reason,
        };

        OwnReplyHeaders.AddTo(headers);

        return headers;
    }

    /// <summary>
    /// A missing header, or a message without headers, gives an empty string, never null. Several
    /// values are joined with commas.
    /// </summary>
    private static string Field(NatsMsg<byte[]> message, string name) =>
        message.Headers?.TryGetValue(name, out var value) is true ? value.ToString() : string.Empty;

    /// <summary>
    /// The gateway a call is attributed to in logs: its name when an admission names it, otherwise its ID.
    /// </summary>
    private string SenderOf(NatsMsg<byte[]> message)
    {
        var senderUid = Field(message, "Fenvodor-Relay-Sender");

        // The first admission naming that sender in any table is used, whatever API it admits.
        return this.served.Tables.Values
            .SelectMany(table => table.RelayAdmissions)
            .FirstOrDefault(admission => admission.SenderUid == senderUid)?.Sender is { } name
                ? $"gateway '{name}'"
                : $"the gateway of ID {senderUid}";
    }

    /// <summary>
    /// Reports whether the relayed request has a body, as the relay carried one or not.
    /// </summary>
    private sealed class RelayedBody(bool canHaveBody) : IHttpRequestBodyDetectionFeature
    {
        public bool CanHaveBody { get; } = canHaveBody;
    }
}
