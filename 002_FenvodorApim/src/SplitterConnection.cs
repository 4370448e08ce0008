using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Connections;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Fenvodor.Apim;

/// <summary>
/// Passes along connections from the entrance.
///
/// The entrance writes a proxy protocol header before each connection, so the splitter knows who
/// it's from and where it's going. Let-encrypt's checks go to the responder, and everything else
/// goes to the terminator.
///
/// Connections beyond the allowed number, and connections whose end service can't be reached, are
/// closed and written to the refusal log.
/// </summary>
internal sealed class SplitterConnection
{
    private readonly SplitterOptions _options;
    private readonly IPAddress[] _proxyFrom;
    private readonly DnsEndPoint _responder;
    private readonly DnsEndPoint _terminator;
    private readonly TimeProvider _time;
    private readonly RefusedConnectionLog _refusals;
    private int _open;

    public SplitterConnection(IOptions<SplitterOptions> options, TimeProvider time, RefusedConnectionLog refusals)
    {
        _options = options.Value;
        // Entries are normalized the same way Address normalizes peers, so the Contains check in
        // ReadStartAsync compares like with like. IPAddress.Parse throws on an entry that isn't an
        // IP address.
        _proxyFrom = (_options.ProxyFrom ?? [])
            .Select(address => EntranceConnection.Normalized(IPAddress.Parse(address)))
            .ToArray();
        _responder = SplitterOptionsValidation.HostAndPort(_options.Responder);
        _terminator = SplitterOptionsValidation.HostAndPort(_options.Terminator);
        _time = time;
        _refusals = refusals;
    }

    /// <summary>How long a connection has to say who it's from before it's closed.</summary>
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(10);

    /// <summary>How long to wait for the end service to be reachable once the connection starts.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Counts the connection, refuses it over the limit, and otherwise reads where it goes and
    /// joins it there. Every path, the refusal included, leaves through the finally.
    /// </summary>
    public async Task OnConnectionAsync(ConnectionContext connection)
    {
        var peer = connection.RemoteEndPoint as IPEndPoint;

        try
        {
            // The count includes this connection, so with MaxConnections at 4096 the 4097th
            // concurrent connection is refused.
            var refused = Interlocked.Increment(ref _open) > _options.MaxConnections;

            if (refused)
            {
                _refusals.Closed(Address(peer), string.Create(CultureInfo.InvariantCulture,
                    $"{_options.MaxConnections} connections are open, as many as "
                    + $"{SplitterOptions.Section}:MaxConnections allows."), LogLevel.Warning);

                return;
            }

            var start = await ReadStartAsync(connection, peer);

            if (start is not null)
            {
                await PassOnAsync(connection, start);
            }
        }
        catch (Exception e) when (e is IOException or ConnectionAbortedException or OperationCanceledException)
        {
            // A client that went away on its own is nothing to report.
        }
        finally
        {
            // The increment comes before the limit check, so refused connections are counted down
            // here as well and the count stays balanced.
            Interlocked.Decrement(ref _open);
        }
    }

    /// <summary>
    /// Returns null when the connection is only to be closed: a close from the other side, or the
    /// read timeout, which alone is logged.
    /// </summary>
    private async Task<ConnectionStart?> ReadStartAsync(ConnectionContext connection, IPEndPoint? peer)
    {
        using var timeout = new CancellationTokenSource();
        // With no IP peer there is nothing to link, and only the timer can cancel the reads.
        using var aborting = peer is null ? null : CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, connection.ConnectionClosed);

        timeout.CancelAfter(ReadTimeout);

        var token = aborting?.Token ?? timeout.Token;

        try
        {
            // Only a connection from one of the entrance's addresses may say who it's from.
            IPEndPoint? source = null, destination = null;
            if (Address(peer) is { } from && _proxyFrom.Contains(from))
            {
                var header = await ProxyProtocolReader.ReadAsync(connection.Transport.Input, token);
                source = header?.Source;
                destination = header?.Destination;
            }

            // A hello asking for acme-tls/1 is let-encrypt's check, which goes to the responder.
            // The hello is only peeked, so every byte still goes on.
            var hello = await ClientHelloReader.PeekAsync(connection.Transport.Input, token);
            var acme = hello?.Protocols.Contains(EntranceConnection.AcmeTls.ToString()) == true;

            // Without a header, Caller is null, so PassOnAsync writes no header ahead of the bytes
            // it sends on.
            return new ConnectionStart(source, destination, acme);
        }
        catch (OperationCanceledException) when (!timeout.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException)
        {
            // Reached only when the timer fired. A close from the other side is caught by the
            // filtered clause above, which has to stay ahead of this one.
            _refusals.Closed(Address(peer), $"Nothing came over the connection in the {ReadTimeout:g} given "
                + "for it. Something is connecting without passing the entrance along.", LogLevel.Warning);
        }

        return null;
    }

    private async Task PassOnAsync(ConnectionContext connection, ConnectionStart start)
    {
        // A connection from the entrance is for the responder when its request is let-encrypt's
        // check, and for the end service otherwise.
        var to = start.Acme ? _responder : _terminator;

        // The responder never gets a header, and the terminator gets one only when both the caller
        // and the destination are known.
        var delivery = start.Acme || start.Caller is null || start.Destination is null
            ? Array.Empty<byte>()
            : ProxyProtocolWriter.Header(start.Caller, start.Destination);

        if (!await JoinedConnection.TryJoinAsync(connection, to, delivery, ConnectTimeout, _options.Finish, _time))
        {
            // Logged under the caller from the header, so for a connection through the entrance
            // this is the client and not the entrance.
            _refusals.Closed(Address(start.Caller), string.Create(CultureInfo.InvariantCulture,
                $"{to.Host}:{to.Port} could not be reached. "
                + $"Check that the service at that address is running."), LogLevel.Warning);
        }
    }

    // The address the connection came from, in the entrance's normalized form.
    private static IPAddress? Address(IPEndPoint? endPoint) => endPoint is null ? null : EntranceConnection.Normalized(endPoint.Address);

    /// <summary>A connection, after the proxy protocol says who it's from and where to, if it even said that.</summary>
    private sealed record ConnectionStart(
        IPEndPoint? Caller,
        IPEndPoint? Destination,
        // Whether the connection is let-encrypt's check, which goes to the responder.
        bool Acme);
}
