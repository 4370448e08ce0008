using System.Diagnostics;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.Extensions.Logging;
using Fenvodor.Contracts.Wire;
using Yarp.ReverseProxy.Forwarder;

namespace Fenvodor.Apim;

/// <summary>
/// The clients YARP forwards with, in place of its own factory: a relay cluster's calls go to
/// <see cref="RelaySender"/>; any other cluster's go through a handler with YARP's defaults and the version's TLS,
/// whose every dial the <see cref="UpstreamGuard"/> judges, with a refused token renewed once when the version
/// fetches one.
/// </summary>
public sealed class UpstreamHandlerFactory(
    RelaySender relay,
    UpstreamGuard guard,
    UpstreamTokens tokens,
    IHttpContextAccessor requests,
    ILoggerFactory loggers,
    TimeProvider time) : IForwarderHttpClientFactory
{
    private const string RelayKey = "fenvodor-relay";
    private const string ServedAsKey = "fenvodor-served-as";
    private const string TokenKey = "fenvodor-token";
    private const string NetworksKey = "fenvodor-networks";

    /// <summary>
    /// The cluster's metadata with how its upstream is reached: the token cache key, the trusted certificates, the
    /// client certificate and the upstream networks, each replacing what the metadata held under its key.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? WithUpstream(IReadOnlyDictionary<string, string>? metadata,
        UpstreamConnection? connection, string? tokenCacheKey, string[] trusted, string[]? networks)
    {
        var written = metadata is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(metadata, StringComparer.Ordinal);

        written.Remove(TokenKey);
        written.Remove(NetworksKey);

        if (tokenCacheKey is not null)
        {
            written[TokenKey] = tokenCacheKey;
        }

        if (networks is { Length: > 0 })
        {
            written[NetworksKey] = string.Join(',', networks);
        }

        UpstreamTls.Write(written, connection, trusted);

        return written;
    }

    /// <inheritdoc />
    public HttpMessageInvoker CreateClient(ForwarderHttpClientContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Everything the client is made of is in the cluster's client settings and metadata.
        if (context.OldClient is not null && context.OldConfig == context.NewConfig
            && Same(context.OldMetadata, context.NewMetadata))
        {
            return context.OldClient;
        }

        var metadata = context.NewMetadata ?? new Dictionary<string, string>();

        if (metadata.ContainsKey(RelayKey))
        {
            return new HttpMessageInvoker(new RelayHandler(relay), disposeHandler: true);
        }

        // YARP's own defaults for a forwarding handler.
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            EnableMultipleHttp2Connections = context.NewConfig.EnableMultipleHttp2Connections ?? true,
            ActivityHeadersPropagator = new ReverseProxyPropagator(DistributedContextPropagator.Current),
            ConnectTimeout = TimeSpan.FromSeconds(15),
        };

        if (context.NewConfig.SslProtocols is { } protocols)
        {
            handler.SslOptions.EnabledSslProtocols = protocols;
        }

        if (context.NewConfig.MaxConnectionsPerServer is { } connections)
        {
            handler.MaxConnectionsPerServer = connections;
        }

        UpstreamTls.Of(metadata)?.Apply(handler);

        var networks = metadata.GetValueOrDefault(NetworksKey)?.Split(',');
        HttpMessageHandler sender = new TimedHandler(
            guard.Guarded(handler, metadata.GetValueOrDefault(ServedAsKey) ?? context.ClusterId, networks), requests, time);

        if (metadata.GetValueOrDefault(TokenKey) is { } key)
        {
            sender = new TokenRenewalHandler(tokens, TokenCacheKey.Parse(key), context.ClusterId,
                loggers.CreateLogger<TokenRenewalHandler>()) { InnerHandler = sender };
        }

        return new HttpMessageInvoker(sender, disposeHandler: true);
    }

    private static bool Same(IReadOnlyDictionary<string, string>? old, IReadOnlyDictionary<string, string>? @new)
        => (old?.Count ?? 0) == (@new?.Count ?? 0)
           && (old ?? new Dictionary<string, string>()).All(pair => @new!.TryGetValue(pair.Key, out var value)
                                                                    && string.Equals(value, pair.Value, StringComparison.Ordinal));

    /// <summary>Hands a relay cluster's calls to the relay sender, which records their upstream time itself.</summary>
    private sealed class RelayHandler(RelaySender relay) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => relay.SendAsync(request, cancellationToken);
    }

    /// <summary>Records each upstream attempt's time and outcome on the call.</summary>
    private sealed class TimedHandler(HttpMessageHandler inner, IHttpContextAccessor requests, TimeProvider time)
        : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var started = time.GetTimestamp();
            var outcome = GatewayCall.UpstreamFailed;

            try
            {
                var response = await base.SendAsync(request, cancellationToken);
                // As with relayed calls, an answer of 500 and above counts as an error.
                outcome = (int)response.StatusCode >= 500 ? GatewayCall.UpstreamFailed : GatewayCall.UpstreamAnswered;

                return response;
            }
            catch (Exception failure)
            {
                outcome = OutcomeOf(failure, requests.HttpContext);

                throw;
            }
            finally
            {
                if (requests.HttpContext is { } context)
                {
                    GatewayCall.Of(context).AddUpstreamTime(time.GetElapsedTime(started), outcome);
                }
            }
        }

        private static string OutcomeOf(Exception failure, HttpContext? context)
        {
            for (var cause = failure; cause is not null; cause = cause.InnerException)
            {
                if (cause is UpstreamBlockedException)
                {
                    return GatewayCall.UpstreamNotConnected;
                }
            }

            // The caller's leaving cancels the call too; a route's timeout, or YARP's activity
            // timeout, is a timeout.
            if (failure is OperationCanceledException)
            {
                return context?.Features.Get<IHttpRequestTimeoutFeature>()?.RequestTimeoutToken.IsCancellationRequested != true
                       && context?.RequestAborted.IsCancellationRequested == true
                    ? GatewayCall.UpstreamCanceled
                    : GatewayCall.UpstreamTimedOut;
            }

            return failure is HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError }
                ? GatewayCall.UpstreamUnreachable
                : GatewayCall.UpstreamFailed;
        }
    }
}
