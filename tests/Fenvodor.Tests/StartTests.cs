/*
 * Covers Program's start forms. Main with --version prints the product version and exits 0, and
 * refused settings make Main exit 1 with each problem written to stderr. A gateway built by
 * Program.CreateWebApplication reads a gateway.env from its home and answers health, readiness and
 * metrics. Entrances take the caller from a PROXY v2 header, or from the CDN header when the
 * source lies in an edge range. The splitter sends acme-tls/1 hellos to the responder and
 * everything else to the terminator behind a PROXY v2 header, and turns readyz 503 while it
 * drains. MainAsync captures the console, while ForwardedForAsync and SplitAsync use raw sockets
 * so they can write the PROXY header before any HTTP or TLS.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using Fenvodor.Apim;
using Fenvodor.Contracts;
using Xunit;

namespace Fenvodor.Tests;

/// <summary>The start forms of the program: --version, the refusals, the gateway in hub mode, its entrances, and the splitter.</summary>
public sealed class StartTests
{
    [Fact]
    public async Task VersionIsPrintedWithoutAHost()
    {
        var (code, output, _) = await MainAsync("--version");

        Assert.Equal(0, code);
        Assert.Equal($"fenvodor-apim {FenvodorVersion.Product}", output.Trim());
    }

    [Theory]
    [InlineData("--Fenvodor:Backend:Url=nats://old", "it sets Fenvodor:Backend:Url")]
    [InlineData("--Fenvodor:Apim:InstanceId=0 --Fenvodor:Apim:Entrances:0:Name=public --Fenvodor:Apim:Entrances:0:Url=ftp://x",
        "Fenvodor:Apim:InstanceId must be 1 or more|Fenvodor:Apim:Entrances:0:Url is 'ftp://x'")]
    [InlineData("--Fenvodor:Apim:Entrances:0:Name=Public --Fenvodor:Apim:Entrances:0:Url=http://127.0.0.1:1",
        "Fenvodor:Apim:Entrances:0:Name is 'Public', which can't name an entrance")]
    [InlineData("splitter --Fenvodor:Splitter:Address=127.0.0.1:1", "Fenvodor:Splitter:ProxyFrom has no address")]
    public async Task RefusedSettingsExitWithOneReadableText(string args, string expected)
    {
        // Each case is split on spaces and given a listen url and a home, so only the settings
        // under test are refused.
        var (code, _, error) = await MainAsync([.. args.Split(' '), "--urls=http://127.0.0.1:1", $"--FENVODOR_HOME={Path.GetTempPath()}"]);

        Assert.Equal(1, code);
        // Every failure of one start is told together, one per line.
        Assert.All(expected.Split('|'), line => Assert.Contains(line, error));
    }

    [Fact]
    public async Task HubGatewayTakesItsHomesGatewayEnvAndAnswersHealthReadinessAndMetrics()
    {
        // A fresh home, holding the gateway.env the program reads its settings from.
        var home = Directory.CreateTempSubdirectory("fenvodor-home-").FullName;
        var port = GatewayHost.FreePort();
        // The file mixes a comment line, the listen url, the NATS url, instance id 7 and PATH; the
        // metrics check below shows the instance id was taken.
        await File.WriteAllLinesAsync(Path.Combine(home, "gateway.env"),
            ["# written at installation", $"ASPNETCORE_URLS=http://127.0.0.1:{port}", $"Fenvodor__Nats__Url={Hub.Nats}", "Fenvodor__Apim__InstanceId=7", "PATH=/nowhere"]);
        await Hub.BucketAsync();
        await using var app = Program.CreateWebApplication([$"--FENVODOR_HOME={home}", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        Assert.Equal("ok", await client.GetStringAsync("/healthz"));
        // Readyz is polled up to 100 times, 100 ms apart, about ten seconds in all, until the
        // route tables have been read.
        for (var attempt = 0; attempt < 100 && (await client.GetAsync("/readyz")).StatusCode != HttpStatusCode.OK; attempt++)
        {
            await Task.Delay(100);
        }

        Assert.Equal("ok", await client.GetStringAsync("/readyz"));
        // Instance id 7 from gateway.env labels the metrics.
        Assert.Contains("service_instance_id=\"7\"", await client.GetStringAsync("/metrics"));
        await app.StopAsync();
    }

    [Fact]
    public async Task ReadyzIs503UntilTheRouteTablesAreRead()
    {
        // Nothing listens for NATS on port 1, so the tables are never read, and the fresh home has
        // none saved.
        await using var gateway = await GatewayHost.StartAsync(["Fenvodor:Nats:Url=nats://127.0.0.1:1"]);

        Assert.Equal("ok", await gateway.Client.GetStringAsync("/healthz"));
        var ready = await gateway.Client.GetAsync("/readyz");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, ready.StatusCode);
        Assert.Equal("not ready", await ready.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task EntranceTakesTheCallerFromProxyV2AndFromEdgeRanges()
    {
        await using var upstream = await EchoUpstream.StartAsync();
        var uid = "start-" + Guid.NewGuid().ToString("N")[..8];
        await Hub.PutTableAsync(Hub.Table(uid, $"{uid}.test", upstream.Address));
        var entrance = GatewayHost.FreePort();
        await using var gateway = await GatewayHost.StartAsync(
        [
            "Fenvodor:Apim:Entrances:0:Name=public", $"Fenvodor:Apim:Entrances:0:Url=http://127.0.0.1:{entrance}",
            "Fenvodor:Apim:Entrances:0:ProxyFrom:0=127.0.0.1", "Fenvodor:Apim:EdgeRanges:0=10.9.0.0/16",
        ]);
        // Readyz on the host's own address shows the tables have been read.
        await gateway.WaitForAsync("127.0.0.1", "/readyz", HttpStatusCode.OK);

        // The host's own address serves only the status paths once entrances are set.
        Assert.Equal(HttpStatusCode.NotFound, (await gateway.WaitForAsync($"{uid}.test", "/orders/v1/ping", HttpStatusCode.NotFound)).StatusCode);
        Assert.Equal("203.0.113.7", await ForwardedForAsync(entrance, "203.0.113.7", $"{uid}.test"));
        Assert.Equal("198.51.100.9", await ForwardedForAsync(entrance, "10.9.1.1", $"{uid}.test", "198.51.100.9"));

        await Hub.DeleteAsync($"routetable.{uid}");
    }

    [Fact]
    public async Task SplitterSendsAcmeTlsToTheResponderAndTheRestToTheTerminatorNamingTheCaller()
    {
        // Plain TCP listeners on ports the OS picks, so the test can read the raw bytes each end
        // receives.
        using var responder = new TcpListener(IPAddress.Loopback, 0);
        using var terminator = new TcpListener(IPAddress.Loopback, 0);
        responder.Start();
        terminator.Start();
        int health = GatewayHost.FreePort(), listen = GatewayHost.FreePort();
        await using var app = Splitter.CreateWebApplication(
        [
            $"--urls=http://127.0.0.1:{health}", $"--Fenvodor:Splitter:Address=127.0.0.1:{listen}",
            $"--Fenvodor:Splitter:Responder=127.0.0.1:{((IPEndPoint)responder.LocalEndpoint).Port}",
            $"--Fenvodor:Splitter:Terminator=127.0.0.1:{((IPEndPoint)terminator.LocalEndpoint).Port}",
            "--Fenvodor:Splitter:ProxyFrom:0=127.0.0.1", "--Fenvodor:Splitter:Drain=00:00:03", "--Logging:LogLevel:Default=Warning",
        ]);
        await app.StartAsync();
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{health}") };
        Assert.Equal("ok", await client.GetStringAsync("/healthz"));
        Assert.Equal("ready", await client.GetStringAsync("/readyz"));

        var acme = await SplitAsync(listen, "acme-tls/1", responder);
        // 0x16 is the TLS handshake record type, so the responder gets the hello itself with no
        // PROXY header in front.
        Assert.Equal(0x16, acme[0]);

        var other = await SplitAsync(listen, "h2", terminator);
        var header = ProxyProtocolWriter.Header(new IPEndPoint(IPAddress.Parse("203.0.113.7"), 40000), new IPEndPoint(IPAddress.Loopback, listen));
        Assert.Equal(header, other[..header.Length]);
        Assert.Equal(0x16, other[header.Length]);
        // Bytes that are no TLS hello go on to the terminator too, at once.
        Assert.Equal("PING\r\n"u8.ToArray(), (await SplitAsync(listen, null, terminator))[header.Length..]);

        // StopAsync is started but not awaited, so readyz can be watched while the splitter
        // drains.
        var stopping = app.StopAsync();
        HttpResponseMessage drained;
        while ((drained = await client.GetAsync("/readyz")).StatusCode == HttpStatusCode.OK)
        {
            await Task.Delay(50);
        }

        Assert.Equal(HttpStatusCode.ServiceUnavailable, drained.StatusCode);
        Assert.Equal("stopping", await drained.Content.ReadAsStringAsync());
        // Healthz stays ok while draining; only readiness changes.
        Assert.Equal("ok", await client.GetStringAsync("/healthz"));
        await stopping;
    }

    /// <summary>Runs Program.Main with its standard output and error captured.</summary>
    private static async Task<(int Code, string Output, string Error)> MainAsync(params string[] args)
    {
        TextWriter output = Console.Out, error = Console.Error;
        using StringWriter capturedOutput = new(), capturedError = new();
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        try
        {
            // Main runs while both streams are captured, and finally restores the originals even
            // if Main throws.
            return (await Program.Main(args), capturedOutput.ToString(), capturedError.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    /// <summary>Calls the entrance behind a PROXY v2 header naming <paramref name="source"/>; the X-Forwarded-For the upstream saw.</summary>
    private static async Task<string?> ForwardedForAsync(int entrance, string source, string hostname, string? edgeCaller = null)
    {
        using var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (_, token) =>
            {
                // Each connection writes a PROXY v2 header with source port 40000 before the
                // handler sends any HTTP bytes.
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                await socket.ConnectAsync(IPAddress.Loopback, entrance, token);
                await socket.SendAsync(ProxyProtocolWriter.Header(new IPEndPoint(IPAddress.Parse(source), 40000), new IPEndPoint(IPAddress.Loopback, entrance)), token);
                return new NetworkStream(socket, ownsSocket: true);
            },
        };
        using var client = new HttpClient(handler);
        // The request carries its own X-Forwarded-For, which the assertions show is replaced by
        // the caller the entrance takes.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://{hostname}/orders/v1/ping") { Headers = { { "X-Forwarded-For", "6.6.6.6" } } };
        if (edgeCaller is not null)
        {
            request.Headers.Add(ArrivalStep.CdnCallerHeader, edgeCaller);
        }

        var echo = await EchoUpstream.ReadAsync(await client.SendAsync(request));
        // Null when the upstream saw no X-Forwarded-For.
        return echo.GetProperty("headers").TryGetProperty("X-Forwarded-For", out var forwarded) ? forwarded.GetString() : null;
    }

    /// <summary>
    /// Opens TLS asking for <paramref name="protocol"/> (or, for null, sends a plain line) through the splitter behind a
    /// PROXY v2 header naming 203.0.113.7; what <paramref name="end"/> received.
    /// </summary>
    private static async Task<byte[]> SplitAsync(int splitter, string? protocol, TcpListener end)
    {
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        await socket.ConnectAsync(IPAddress.Loopback, splitter);
        await socket.SendAsync(ProxyProtocolWriter.Header(new IPEndPoint(IPAddress.Parse("203.0.113.7"), 40000), new IPEndPoint(IPAddress.Loopback, splitter)));
        // The SslStream runs over the same socket, so the TLS hello follows the PROXY header on
        // the wire.
        await using var tls = new SslStream(new NetworkStream(socket));
        // For a null protocol a plain PING line is sent instead of a hello.
        var handshake = protocol is null
            ? socket.SendAsync("PING\r\n"u8.ToArray())
            : tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "shop.test",
                ApplicationProtocols = [new SslApplicationProtocol(protocol)],
            });

        using var arrived = await end.AcceptTcpClientAsync();
        var received = new byte[4096];
        // 34 bytes are a PROXY v2 header for two IPv4 endpoints, 16 fixed plus 12 address bytes,
        // and the 6 of PING\r\n; a ClientHello is longer than that.
        var length = await arrived.GetStream().ReadAtLeastAsync(received, 34);
        // Closing the accepted connection ends the exchange, so for a protocol the client's TLS
        // handshake fails, as asserted below.
        arrived.Close();
        if (protocol is not null)
        {
            await Assert.ThrowsAnyAsync<Exception>(() => handshake);
        }

        return received[..length];
    }
}
