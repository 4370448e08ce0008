using System.Net;
using System.Net.Security;

using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Server.Kestrel.Core.Features;
using Microsoft.Extensions.Logging;

namespace Fenvodor.Apim;

/// <summary>
/// Reads off a connection what its peer could only prove to its own entrance: a PROXY protocol
/// version 2 header, from a peer on one of the entrance's proxy networks, before the TLS
/// handshake reads its first byte; and the TLS hello, unisolated, so a caller for another
/// gateway can sit out here and only what it presents reaches where the public workloads are.
/// </summary>
internal sealed class EntranceConnection
{
    private readonly ConnectionDelegate _next;
    private readonly string _entrance;
    private readonly IPAddress[] _proxyFrom;
    private readonly bool _tls;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    /// <summary>The longest a connection may sit without saying what it is.</summary>
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(10);

    public EntranceConnection(ConnectionDelegate next, string entrance, IPAddress[] proxyFrom, bool tls, Microsoft.Extensions.Logging.ILogger logger)
    {
        _next = next;
        _entrance = entrance;
        _proxyFrom = proxyFrom;
        _tls = tls;
        _logger = logger;
    }

    public async Task OnConnectionAsync(ConnectionContext connection)
    {
        var feature = new EntranceConnectionFeature(_entrance);
        // The feature is set before any early return, so every connection on an entrance carries
        // one, even those passed straight on.
        connection.Features.Set(feature);

        // Entrances with nothing to read show nothing: a name-less entrance's endpoints (group
        // names, with no host) are never browsed, and an entrance with no proxy networks and no
        // TLS has no header and no hello to read, so it has nothing to learn here.
        if (_entrance == null || (_proxyFrom.Length == 0 && !_tls))
        {
            await _next(connection);
            return;
        }

        // A peer that dials in and says nothing would otherwise hold the connection — file
        // descriptor, buffer and task. The wait is bounded; a real peer's header or hello
        // arrives within a round trip.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(connection.ConnectionClosed);
        // One budget covers the header and the hello together: 10 s in all, not 10 s each. Being
        // linked, it also ends when the peer closes.
        timeout.CancelAfter(ReadTimeout);

        // the entrance sees a peer as an IPv4-mapped IPv6 address on a dual-stack socket (an
        // IPv6 listener under Kestrel's default), and the proxy allowlist is written as a
        // human writes addresses — plain IPv4. The peer is compared in that notation.
        var peer = (connection.RemoteEndPoint as IPEndPoint)?.Address;
        try
        {
            // A peer outside the list is never asked for a header. On a TLS entrance such a peer's
            // PROXY header cannot pass as a hello, whose first byte must be 22, so the connection
            // is closed.
            if (peer != null && Array.Exists(_proxyFrom, candidate => candidate.Equals(Normalized(peer))))
            {
                // The header comes first on the wire, ahead of any TLS byte, so it is read before
                // the hello.
                var header = await ProxyProtocolReader.ReadAsync(connection.Transport.Input, timeout.Token);
                if (header == null)
                {
                    _logger.LogDebug("A connection from {Peer} on entrance '{Entrance}' was closed: it did not start with a PROXY protocol version 2 header.", peer, _entrance);
                    // Returning without calling the next delegate ends the connection.
                    return;
                }

                feature.ProxiedBy = Normalized(peer);
                // Both addresses are kept in the normalized notation the allowlist uses. Null when
                // the header carried no source address.
                feature.ProxiedCaller = header.Source is { } source ? new IPEndPoint(Normalized(source.Address), source.Port) : null;
            }

            if (_tls)
            {
                var hello = await ClientHelloReader.PeekAsync(connection.Transport.Input, timeout.Token);
                if (hello == null)
                {
                    _logger.LogDebug("A connection from {Peer} on entrance '{Entrance}' was closed: it did not start with a TLS ClientHello.", peer, _entrance);
                    return;
                }

                feature.ServerName = hello.ServerName;
                feature.Protocols = hello.Protocols;
            }
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            _logger.LogDebug("A connection from {Peer} on entrance '{Entrance}' was closed: it sent nothing to serve within {Seconds} s.", peer, _entrance, ReadTimeout.TotalSeconds);
            return;
        }
        catch (Exception ex) when (ex is IOException or ConnectionAbortedException)
        {
            // Resets and aborts during the read end the connection quietly, with no log.
            return;
        }

        await _next(connection);
    }

    /// <summary>
    /// Runs after the TLS handshake: a connection that agreed on "acme-tls/1" ends here, and every
    /// other connection is passed on.
    /// </summary>
    public static ConnectionDelegate AfterHandshake(ConnectionDelegate next)
    {
        return connection =>
        {
            var tls = connection.Features.Get<ITlsApplicationProtocolFeature>();

            // TLS-ALPN-01 validation traffic; not an application protocol of this gateway's.
            return tls is not null && tls.ApplicationProtocol.Span.SequenceEqual(AcmeTls.Protocol.Span) ? Task.CompletedTask : next(connection);
        };
    }

    /// <summary>An IPv4-mapped IPv6 address as the plain IPv4 one.</summary>
    public static IPAddress Normalized(IPAddress address)
    {
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }

    public static readonly SslApplicationProtocol AcmeTls = new("acme-tls/1");
}
