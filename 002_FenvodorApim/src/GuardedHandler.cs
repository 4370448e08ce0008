using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvodor.Apim;

/// <summary>
/// An HttpMessageHandler that judges the addresses of every dial before it connects. The connect callback
/// dials only the addresses the upstream guard allowed for the endpoint's name; a dial to a proxy the
/// handler selected goes through as it is, and the request's own destination is judged before it is sent
/// through that proxy. Through a proxy, redirects are followed here, hop by hop, so each hop is judged too.
/// </summary>
internal sealed class GuardedHandler : DelegatingHandler
{
    private readonly UpstreamGuard _guard;
    private readonly SocketsHttpHandler _handler;
    private readonly string? _client;
    private readonly string[]? _networks;
    private readonly bool _refuseLoopback;
    private readonly int _redirects;
    /// <summary>
    /// The keys are host:port endpoints compared without regard to case. Entries are only ever
    /// added, so they last as long as the handler.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _proxies = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Wraps the handler the gateway built, installing the connect-time guard and the hop judge.</summary>
    public GuardedHandler(UpstreamGuard guard, SocketsHttpHandler handler, string? client, string[]? networks,
        bool refuseLoopback) : base(handler)
    {
        _guard = guard;
        _handler = handler;
        _client = client;
        _networks = networks;
        _refuseLoopback = refuseLoopback;
        // This is set on the inner handler itself, so every dial, whether to a proxy or direct,
        // passes through ConnectAsync.
        handler.ConnectCallback = ConnectAsync;

        // Through a proxy the connect callback sees only the proxy, so a redirect the handler
        // followed itself would reach a destination nobody judged. The hop loop below replaces it.
        if (handler.UseProxy && handler.AllowAutoRedirect)
        {
            // Without a proxy or auto-redirect, _redirects stays 0, and the loop in SendAsync
            // never runs.
            _redirects = handler.MaxAutomaticRedirections;
            handler.AllowAutoRedirect = false;
        }
    }

    /// <summary>
    /// Judges the request at its destination and follows the server's redirects hop by hop, each next
    /// destination judged in its turn.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await SendJudgedAsync(request, cancellationToken);

        // At most _redirects hops are followed, and the last response is returned even if it
        // redirects again. Example: a limit of 3 allows up to four requests.
        for (var followed = 0; followed < _redirects; followed++)
        {
            var next = RedirectOf(request.RequestUri, response);

            if (next is null)
            {
                break;
            }

            // The status is read before Dispose, because Redirect needs it after the response is
            // gone.
            var status = response.StatusCode;
            response.Dispose();
            // The same request object is changed in place and sent again.
            Redirect(request, status, next);
            response = await SendJudgedAsync(request, cancellationToken);
        }

        return response;
    }

    /// <summary>
    /// The next request's address when this response redirects to an HTTP(S) one; a redirect from
    /// HTTPS to plain HTTP is not followed.
    /// </summary>
    private static Uri? RedirectOf(Uri? from, HttpResponseMessage response)
    {
        var status = response.StatusCode;

        // Only 300 to 303, 307 and 308 are followed; 304, 305 and 306 return the response as it
        // is.
        if ((int)status is not (>= 300 and <= 303 or 307 or 308)
            || response.Headers.Location is not { } location)
        {
            return null;
        }

        var target = new Uri(from!, location.OriginalString);
        var downgrades = from!.Scheme == Uri.UriSchemeHttps && target.Scheme == Uri.UriSchemeHttp;

        // A redirect to any other scheme, or a downgrade, ends the loop, and the redirect response
        // itself is returned.
        return target.Scheme is "http" or "https" && !downgrades ? target : null;
    }

    /// <summary>
    /// Applies one redirect to the request: 303 turns anything but GET and HEAD into a body-less GET,
    /// 300 to 302 do so only to a POST, and credentials never travel to the next hop.
    /// </summary>
    internal static void Redirect(HttpRequestMessage request, HttpStatusCode status, Uri target)
    {
        // Example: a PUT answered 303 becomes a GET, a POST answered 302 becomes a GET, and a PUT
        // answered 302 keeps its method and body.
        var toGet = status == HttpStatusCode.RedirectMethod
            ? request.Method != HttpMethod.Get && request.Method != HttpMethod.Head
            : (int)status is >= 300 and <= 302 && request.Method == HttpMethod.Post;

        if (toGet)
        {
            request.Method = HttpMethod.Get;
            request.Content = null;
            // With the body dropped there is nothing left to send chunked.
            request.Headers.TransferEncodingChunked = false;
        }

        // Credentials are cleared on every hop, including one to the same host.
        request.Headers.Authorization = null;
        request.Headers.ProxyAuthorization = null;
        request.RequestUri = target;
    }

    /// <summary>The authority's host without brackets and its port, the endpoint shape the proxy registry compares by.</summary>
    private static string Endpoint(string host, int port) => $"{host.Trim('[', ']')}:{port}";

    /// <summary>
    /// Registers any proxy the handler selected for the request, so the connect callback recognizes
    /// the dial to it, and judges the destination behind that proxy before the request leaves.
    /// </summary>
    private async Task<HttpResponseMessage> SendJudgedAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var destination = request.RequestUri;
        var proxy = destination is null ? null : ProxyOf(destination);

        if (proxy is not null)
        {
            // The proxy is registered before the guard runs, so a refused destination still leaves
            // its proxy registered.
            _proxies.TryAdd(Endpoint(proxy.IdnHost, proxy.Port), 0);

            try
            {
                // The allowed addresses are discarded, because the proxy, not this process,
                // connects to the destination; only a refusal matters here.
                await _guard.AllowedAsync(destination!.IdnHost.Trim('[', ']'), destination.Port, _client,
                    _networks, _refuseLoopback, cancellationToken);
            }
            catch (UpstreamBlockedException failure)
            {
                // Answered in the shape a refused connection has, so the gateway answers the
                // client the way it answers any other upstream failure.
                throw new HttpRequestException(HttpRequestError.ConnectionError, failure.Message, failure);
            }
            catch (SocketException) when (_networks is null)
            {
                // Without declared networks, a name this machine cannot resolve is left to the proxy.
            }
            catch (SocketException ex)
            {
                throw new HttpRequestException(HttpRequestError.NameResolutionError,
                    $"{destination.IdnHost} has no address APIM can hold to the gateway's upstream networks.", ex);
            }
        }

        return await base.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// The proxy the handler would use for the destination, or null when it uses none or the
    /// proxy cannot tell.
    /// </summary>
    private Uri? ProxyOf(Uri destination)
    {
        if (!_handler.UseProxy)
        {
            return null;
        }

        // Without its own proxy the handler uses HttpClient.DefaultProxy, so the same proxy is
        // consulted here.
        var proxy = _handler.Proxy ?? HttpClient.DefaultProxy;

        try
        {
            // A proxy that hands back the destination itself means no proxy is used.
            return proxy.IsBypassed(destination) ? null
                : proxy.GetProxy(destination) is { } claimed && claimed != destination ? claimed
                : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A proxy that cannot tell counts as none, so the dial is then judged by the guard in
            // ConnectAsync.
            return null;
        }
    }

    /// <summary>
    /// Connects to the selected endpoint: a registered proxy, for a request sent through a proxy, by its
    /// name; anything else only at the addresses the guard allowed for it.
    /// </summary>
    private async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var endpoint = context.DnsEndPoint;

        // NoDelay: a gateway relays many small messages, which Nagle's algorithm would hold back.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };

        try
        {
            // The key has the same bracket-free host:port shape that Endpoint built at
            // registration. A request the proxy bypasses dials its destination directly, so a
            // registered proxy's endpoint skips the guard only for a request sent through a proxy.
            if (_proxies.ContainsKey(Endpoint(endpoint.Host, endpoint.Port))
                && context.InitialRequestMessage.RequestUri is { } destination && ProxyOf(destination) is not null)
            {
                // The destination behind the proxy was judged before the request was sent.
                await socket.ConnectAsync(endpoint, cancellationToken);
            }
            else
            {
                // Only the judged addresses are dialed, so a second lookup cannot lead elsewhere.
                await socket.ConnectAsync(
                    await _guard.AllowedAsync(endpoint.Host, endpoint.Port, _client, _networks, _refuseLoopback, cancellationToken),
                    endpoint.Port,
                    cancellationToken);
            }

            // From here the stream owns the socket and disposes it.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // The dial failed before a stream owned the socket.
            socket.Dispose();

            throw;
        }
    }
}
