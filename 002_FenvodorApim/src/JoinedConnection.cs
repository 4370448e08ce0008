using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Connections.Features;

namespace Fenvodor.Apim;

/// <summary>
/// Opens the pipe the upgraded client asks for, toward its backend endpoint, and moves bytes between the
/// two until either side ends.
/// </summary>
static class JoinedConnection
{
    /// <summary>How long the pass may sit silent before a keepalive asks whether it is there.</summary>
    const int ProbeAfterSeconds = 60;
    /// <summary>Seconds between keepalives once probing.</summary>
    const int ProbeIntervalSeconds = 10;
    /// <summary>Unanswered keepalives before the side is taken to be gone.</summary>
    const int UnansweredProbes = 6;

    /// <summary>Joins and relies on <see cref="JoinAsync"/> for the full rules.</summary>
    /// <param name="caller">The upgrade's connection, owning the stream the bytes come from.</param>
    /// <param name="target">The backend's connect endpoint.</param>
    /// <param name="header">The bytes to forward first, the client's own request.</param>
    /// <param name="timeout">Bounds establishing the pipe only.</param>
    /// <param name="finish">Room given once the connection is cancelled before the pipe is cut.</param>
    /// <param name="time">Drives the timeout, so a test can advance it.</param>
    /// <returns>False only when the pipe could not be opened.</returns>
    public static async Task<bool> TryJoinAsync(ConnectionContext caller, DnsEndPoint target,
        byte[] header, TimeSpan timeout, TimeSpan finish, TimeProvider time)
    {
        var client = caller.Features.Get<IConnectionLifetimeNotificationFeature>();
        // Without the lifetime feature nothing ever asks for a graceful close, and only
        // ConnectionClosed ends the pass.
        var asked = client?.ConnectionClosedRequested ?? CancellationToken.None;

        using var ending = CancellationTokenSource.CreateLinkedTokenSource(caller.ConnectionClosed);
        // A close request starts the grace rather than cutting the pipe. The task is discarded,
        // and EndAfterAsync absorbs the cancellation or disposal it meets after this method has
        // disposed ending.
        using var registration = asked.Register(() => _ = EndAfterAsync(ending, finish, time));
        var closed = ending.Token;

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        NetworkStream? server;
        try
        {
            // The deadline is disposed once connected, so the timeout never limits the pass
            // itself.
            using var deadline = new CancellationTokenSource(timeout, time);
            using var connecting = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token, closed);
            await socket.ConnectAsync(target, connecting.Token);
        }
        catch (Exception exception) when (exception is SocketException
            || exception is OperationCanceledException && !closed.IsCancellationRequested)
        {
            // Reached on a socket error or the deadline. Cancellation because the client went away
            // is rethrown below instead.
            socket.Dispose();
            return false;
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        // Owning the socket, disposing the stream closes it too.
        server = new NetworkStream(socket, ownsSocket: true);

        try
        {
            ProbeWhenQuiet(socket);
            // Keepalive on the client side is best effort: a socket already closed or refusing the
            // options does not stop the pass.
            if (caller.Features.Get<IConnectionSocketFeature>()?.Socket is { } inbound)
                try { ProbeWhenQuiet(inbound); }
                catch (Exception exception) when (exception is SocketException or ObjectDisposedException) { }

            // The client's request goes ahead of either copy, so the backend reads it first.
            await server.WriteAsync(header, closed);
            await JoinAsync(caller.Transport, server, closed);
            return true;
        }
        finally
        {
            if (server is not null)
                await server.DisposeAsync();
        }
    }

    /// <summary>Copies each way until either finishes or is abandoned.</summary>
    /// <param name="caller">The upgrade's pipe to the client.</param>
    /// <param name="server">The backend pipe.</param>
    /// <param name="cancellationToken">Ends both copies when the process shuts down.</param>
    static async Task JoinAsync(IDuplexPipe caller, NetworkStream server, CancellationToken cancellationToken)
    {
        using var joined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        var toServer = caller.Input.CopyToAsync(server, joined.Token);
        var toCaller = server.CopyToAsync(caller.Output, joined.Token);

        // Whichever direction ends first ends the pass.
        await Task.WhenAny(toServer, toCaller);

        // The other copy is cancelled and awaited, so neither outlives the pass and its failure is
        // absorbed.
        await joined.CancelAsync();
        await EndedAsync(toServer);
        await EndedAsync(toCaller);
    }

    /// <summary>Cancels after the grace, unless the copies finish first.</summary>
    /// <param name="ending">Cancelled at the deadline.</param>
    /// <param name="finish">How long to wait.</param>
    /// <param name="time">Drives the wait, so a test can advance it.</param>
    static async Task EndAfterAsync(CancellationTokenSource ending, TimeSpan finish, TimeProvider time)
    {
        try
        {
            // A zero or negative grace cancels at once instead of handing Task.Delay a
            // non-positive wait.
            if (finish > TimeSpan.Zero)
                await Task.Delay(finish, time, ending.Token);

            await ending.CancelAsync();
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>Sets keepalive so a pass with nothing in flight is eventually noticed dead.</summary>
    static void ProbeWhenQuiet(Socket socket)
    {
        // A silent dead peer is dropped after about 60 + 6 × 10 = 120 seconds.
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, ProbeAfterSeconds);
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, ProbeIntervalSeconds);
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, UnansweredProbes);
    }

    /// <summary>Waits out a copy, treating its ending, however it came about, as the ending.</summary>
    /// <param name="copy">The copy to wait for.</param>
    static async Task EndedAsync(Task copy)
    {
        try { await copy; }
        catch (Exception exception) when (exception is IOException or SocketException
            or ConnectionAbortedException or OperationCanceledException or ObjectDisposedException) { }
    }
}
