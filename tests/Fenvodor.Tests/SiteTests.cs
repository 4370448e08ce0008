/*
 * Checks a gateway started as a site and enrolled with an in-test Platform that answers its link
 * subjects by name. Tables the platform sends are served and saved, and saved tables are served
 * after a restart without the link until their offline max age. The site orders certificates from
 * a local pebble ACME server and writes its dns-01 records through pebble-challtestsrv. Failed
 * orders are saved with a state and a later attempt. A client certificate the platform issues is
 * shown to an upstream that requires one, and limit counts the platform shares refuse calls. Each
 * test takes a fresh id for its enrolment e-<id>, table uid and hostname; Site, SiteTable, Tables
 * and OrderingAsync build the settings, table, platform reply and ordering setup.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenvodor.Apim;
using Fenvodor.Contracts.Wire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Fenvodor.Tests;

/// <summary>
/// A site gateway, enrolled under a fresh enrolment, syncs with an in-test platform over its link, serves its saved
/// tables without it, and orders its own certificates from the local pebble.
/// </summary>
public sealed class SiteTests
{
    /// <summary>
    /// Pebble's endpoints present a test certificate, so this client, shared by every test, accepts
    /// any server certificate.
    /// </summary>
    private static readonly HttpClient s_pebble = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    });

    private static string Id() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The enrolment and its name come first, and any further settings are appended after them in
    /// order.
    /// </summary>
    private static string[] Site(string enrolment, params string[] settings) =>
        [$"Fenvodor:Apim:Enrolment={enrolment}", "Fenvodor:Apim:EnrolmentName=site-a", .. settings];

    private static JsonObject SiteTable(string id, string upstream)
    {
        var table = Hub.Table("site-" + id, $"shop.{id}.site.test", upstream);
        table["servedBy"] = "site";
        return table;
    }

    /// <summary>
    /// The reply ignores what is asked and returns the one given table every time.
    /// </summary>
    private static Func<JsonElement, Task<object?>> Tables(JsonObject table) =>
        _ => Task.FromResult<object?>(new { tables = new[] { table } });

    /// <summary>
    /// A gateway with an https entrance on <paramref name="port"/>, whose platform names pebble for the table's one hostname
    /// and, unless <paramref name="recordUnwritten"/>, writes its dns-01 records.
    /// </summary>
    private static async Task<(Platform Platform, GatewayHost Gateway)> OrderingAsync(string id, string hostname, int port, bool recordUnwritten = false)
    {
        // The upstream isn't called in these tests; only the hostname and its certificate entry
        // matter.
        var table = SiteTable(id, "http://127.0.0.1:9/");
        table["hostnames"] = new JsonArray(hostname);
        // A certificate entry for the one hostname, which the site then orders itself.
        table["certificates"] = new JsonArray(new JsonObject { ["hostname"] = hostname });
        // The authority trusts pebble's own TLS certificate, read from PEBBLE_DIR or from
        // /tmp/pebble when that variable is unset or empty, plus the root served at /roots/0, so
        // the gateway can verify both the ACME endpoint and what it issues.
        var pebble = new SiteAuthority("pebble", "https://127.0.0.1:14000/dir",
            [File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("PEBBLE_DIR") is { Length: > 0 } dir ? dir : "/tmp/pebble", "cert.pem")), await s_pebble.GetStringAsync("https://127.0.0.1:15000/roots/0")]);
        // The account subject goes unanswered, so the gateway registers its own account.
        var platform = await Platform.StartAsync("e-" + id, new()
        {
            ["tables"] = Tables(table),
            ["certificate.order"] = _ => Task.FromResult<object?>(new GatewayCertificateOrderReply { OrderAt = pebble }),
            ["dns01.present"] = ask => recordUnwritten ? Task.FromResult<object?>(new GatewayDnsChallengeReply { Seen = true }) : TxtAsync("set-txt", ask),
            ["dns01.cleanup"] = ask => TxtAsync("clear-txt", ask),
        });
        // One https entrance named public on the given port, where the ordered certificate is then
        // served.
        var gateway = await GatewayHost.StartAsync(Site("e-" + id, "Fenvodor:Apim:Entrances:0:Name=public", $"Fenvodor:Apim:Entrances:0:Url=https://127.0.0.1:{port}"));
        return (platform, gateway);
    }

    /// <summary>The platform's dns-01 record, written through pebble-challtestsrv.</summary>
    private static async Task<object?> TxtAsync(string action, JsonElement ask)
    {
        // Pebble-challtestsrv takes the fully qualified _acme-challenge name, trailing dot
        // included, with the TXT value from the ask; its success is passed back as Seen.
        using var response = await s_pebble.PostAsJsonAsync($"http://127.0.0.1:8055/{action}",
            new { host = $"_acme-challenge.{ask.GetProperty("hostname").GetString()}.", value = ask.GetProperty("value").GetString() });
        return new GatewayDnsChallengeReply { Seen = response.IsSuccessStatusCode };
    }

    [Fact]
    public async Task TablesFromThePlatformAreServedAndSaved()
    {
        var id = Id();
        await using var upstream = await EchoUpstream.StartAsync();
        await using var platform = await Platform.StartAsync("e-" + id, new() { ["tables"] = Tables(SiteTable(id, upstream.Address)) });
        await using var gateway = await GatewayHost.StartAsync(Site("e-" + id));

        var response = await gateway.WaitForAsync($"shop.{id}.site.test", "/orders/v1/ping", HttpStatusCode.OK);

        Assert.Equal("/ping", (await EchoUpstream.ReadAsync(response)).GetProperty("path").GetString());
        Assert.Equal(HttpStatusCode.OK, (await gateway.Client.GetAsync("/readyz")).StatusCode);
        // Saved tables go under home/routetables as routetable-<uid>.json, here
        // routetable-site-<id>.json.
        Assert.True(File.Exists(Path.Combine(gateway.Home, "routetables", $"routetable-site-{id}.json")));
    }

    [Fact]
    public async Task SavedTablesAreServedWithoutTheLinkUntilTheirMaxAge()
    {
        var id = Id();
        var hostname = $"shop.{id}.site.test";
        await using var upstream = await EchoUpstream.StartAsync();
        string home;
        await using (var platform = await Platform.StartAsync("e-" + id, new() { ["tables"] = Tables(SiteTable(id, upstream.Address)) }))
        await using (var online = await GatewayHost.StartAsync(Site("e-" + id)))
        {
            // Waiting for 200 before disposing makes sure the table was taken and saved while the
            // platform was still up.
            await online.WaitForAsync(hostname, "/orders/v1/ping", HttpStatusCode.OK);
            home = online.Home;
        }

        // Restarted with the link down, the gateway serves the saved table until it is six seconds old.
        await using var offline = await GatewayHost.StartAsync(Site("e-" + id, "Fenvodor:Apim:OfflineStart:MaxAge=00:00:06"),
            builder => builder.Services.Configure<SiteGatewaySyncOptions>(options => options.Interval = TimeSpan.FromMilliseconds(300)), home);

        // The table saved a moment ago is younger than six seconds, so it is served at once.
        Assert.Equal(HttpStatusCode.OK, (await offline.WaitForAsync(hostname, "/orders/v1/ping", HttpStatusCode.OK)).StatusCode);
        // Readyz is still 200 while the saved table is within its max age.
        Assert.Equal(HttpStatusCode.OK, (await offline.Client.GetAsync("/readyz")).StatusCode);
        // Once the table is older than six seconds, readyz turns 503 and its routes go with it, so
        // the hostname then answers 404; the 300 ms interval makes the gateway notice soon after.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await offline.WaitForAsync("127.0.0.1", "/readyz", HttpStatusCode.ServiceUnavailable)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await offline.WaitForAsync(hostname, "/orders/v1/ping", HttpStatusCode.NotFound)).StatusCode);
    }

    [Fact]
    public async Task CertificateTheSiteOrdersFromPebbleIsServedAndKeptAcrossARestart()
    {
        var id = Id();
        // The table names the hostname with capitals; the saved certificate is still the one it wants.
        var hostname = $"Tls.{id}.site.test";
        // A port of its own for the https entrance, so parallel tests don't collide.
        var port = GatewayHost.FreePort();
        var (platform, gateway) = await OrderingAsync(id, hostname, port);
        await using (platform)
        {
            X509Certificate2? served;
            await using (gateway)
            {
                // Waits for the order, dns-01 proof and issue to finish and the certificate to be
                // served.
                served = await ServedAsync(port, hostname);
                Assert.NotNull(served);
                Assert.StartsWith("CN=Pebble Intermediate CA", served.Issuer);
                // The DNS name is compared with the hostname lowered, since the issued certificate
                // names it in lower case.
                Assert.Equal(hostname.ToLowerInvariant(), served.GetNameInfo(X509NameType.DnsName, false));
            }

            // Restarted over the same home, the gateway serves the saved certificate through its next passes.
            await using var restarted = await GatewayHost.StartAsync(Site("e-" + id, "Fenvodor:Apim:Entrances:0:Name=public", $"Fenvodor:Apim:Entrances:0:Url=https://127.0.0.1:{port}"),
                builder => builder.Services.Configure<SiteGatewaySyncOptions>(options => options.Interval = TimeSpan.FromMilliseconds(300)), gateway.Home);
            // Served at once after the restart, from what was saved under the same home.
            Assert.NotNull(await ServedAsync(port, hostname));
            await Task.Delay(3000);
            // At a 300 ms interval the three-second wait spans about ten sync passes, and the same
            // certificate, by thumbprint, is still served after them.
            Assert.Equal(served.Thumbprint, (await TlsTests.HandshakeAsync(port, hostname))?.Thumbprint);
        }
    }

    /// <summary>The certificate served for <paramref name="hostname"/> once there is one, within 30 seconds.</summary>
    private static async Task<X509Certificate2?> ServedAsync(int port, string hostname)
    {
        X509Certificate2? served = null;
        // 300 attempts 100 ms apart make the 30 seconds; a null handshake result means nothing is
        // served for the name yet.
        for (var attempt = 0; attempt < 300 && served is null; attempt++)
        {
            await Task.Delay(100);
            served = await TlsTests.HandshakeAsync(port, hostname);
        }

        return served;
    }

    [Theory]
    // pebble refuses a wildcard that isn't the leftmost label.
    [InlineData("bad.*", false, "failing", "wildcard")]
    // The platform says it wrote the dns-01 record but didn't, so pebble can't prove the name.
    [InlineData("unproved", true, "waiting", "could not prove")]
    public async Task OrderThatFailsServesNothingAndIsTriedAgainLater(string label, bool recordUnwritten, string state, string sentence)
    {
        var id = Id();
        // The label leads the hostname, e.g. bad.*.<id>.site.test for the wildcard case.
        var hostname = $"{label}.{id}.site.test";
        var port = GatewayHost.FreePort();
        var (platform, gateway) = await OrderingAsync(id, hostname, port, recordUnwritten);
        await using (platform)
        await using (gateway)
        {
            // The routetables directory, where the order's outcome is saved as sitecert-*.json
            // beside the tables.
            var file = Path.Combine(gateway.Home, "routetables");
            JsonNode? held = null;
            // Polls every 100 ms for up to 30 seconds until the saved state matches; the pattern
            // [var saved] takes the file only when exactly one exists.
            for (var attempt = 0; attempt < 300 && held?["state"]?.GetValue<string>() != state; attempt++)
            {
                await Task.Delay(100);
                held = Directory.Exists(file) && Directory.GetFiles(file, "sitecert-*.json") is [var saved] ? JsonNode.Parse(File.ReadAllText(saved)) : null;
            }

            Assert.Equal(state, held?["state"]?.GetValue<string>());
            Assert.Contains(sentence, held!["sentence"]!.GetValue<string>());
            // A nextAttempt in the future is the later retry the test name speaks of.
            Assert.True(held["nextAttempt"]?.GetValue<DateTimeOffset>() > DateTimeOffset.UtcNow);
            // Nothing is served for the hostname after the failed order.
            Assert.False(gateway.App.Services.GetRequiredService<ServedCertificates>().Fingerprints.ContainsKey(hostname));
        }
    }

    [Fact]
    public async Task ClientCertificateThePlatformIssuesIsShownToTheUpstream()
    {
        var id = Id();
        // One authority both signs the site's client certificate and is the upstream's only
        // trusted root.
        using var authority = GateTests.Authority("client authority " + id);
        // The upstream's own certificate, for 127.0.0.1, which the version trusts.
        using var tlsKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var served = new CertificateRequest("CN=127.0.0.1", tlsKey, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        served.CertificateExtensions.Add(names.Build());
        using var certificate = served.CreateSelfSigned(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(1));
        var port = GatewayHost.FreePort();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(https =>
        {
            https.ServerCertificate = certificate;
            https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
            // A client certificate passes only if it chains to the test authority, without a
            // revocation check.
            https.ClientCertificateValidation = (client, _, _) =>
            {
                using var chain = new X509Chain { ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck, CustomTrustStore = { authority } } };
                return chain.Build(client);
            };
        })));
        await using var upstream = builder.Build();
        // The upstream answers with the subject of the client certificate it received.
        upstream.Run(context => context.Response.WriteAsync(context.Connection.ClientCertificate!.Subject));
        await upstream.StartAsync();
        var table = SiteTable(id, $"https://127.0.0.1:{port}/");
        var version = Hub.Version(table);
        // The version asks for an issued client certificate named site client <id> and also trusts
        // the environment's certificates.
        version["connection"] = new JsonObject { ["trustEnvironmentCertificates"] = true, ["clientCertificate"] = new JsonObject { ["issued"] = true, ["name"] = "site client " + id } };
        // The upstream's self-signed certificate, trusted through its PEM.
        version["trustedCertificates"] = new JsonArray(certificate.ExportCertificatePem());
        // The platform signs the site's request with the authority the upstream trusts.
        await using var platform = await Platform.StartAsync("e-" + id, new()
        {
            ["tables"] = Tables(table),
            ["clientcertificate.order"] = ask =>
            {
                // The site sends a PEM signing request; the platform signs it for 30 days from an
                // hour ago, with a random 8-byte serial, and returns the leaf followed by the
                // authority as the chain.
                var request = CertificateRequest.LoadSigningRequestPem(ask.GetProperty("request").GetString()!, HashAlgorithmName.SHA256);
                using var issued = request.Create(authority, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(8));
                return Task.FromResult<object?>(new GatewayCertificateOrderReply { Chain = issued.ExportCertificatePem() + "\n" + authority.ExportCertificatePem() + "\n" });
            },
        });
        await using var gateway = await GatewayHost.StartAsync(Site("e-" + id));

        var response = await gateway.WaitForAsync($"shop.{id}.site.test", "/orders/v1/ping", HttpStatusCode.OK);

        // The echoed subject shows that the upstream received the issued certificate.
        Assert.Equal("CN=site client " + id, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CountsThePlatformSharesRefuseTheNextCall()
    {
        var id = Id();
        await using var upstream = await EchoUpstream.StartAsync();
        var table = SiteTable(id, upstream.Address);
        // Five calls per one-minute window for the table's first subscription.
        table["subscriptions"]![0]!["rateLimit"] = new JsonObject { ["permitLimit"] = 5, ["window"] = "00:01:00" };
        // The continuation runs asynchronously, so the awaiting test doesn't run inside the
        // platform's handler.
        var shared = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Another instance of the site has spent the whole limit.
        await using var platform = await Platform.StartAsync("e-" + id, new()
        {
            ["tables"] = Tables(table),
            ["limits"] = ask =>
            {
                // Each count comes back with the site's mine echoed, previous 0 and others 5, the
                // whole limit, so mine plus others already passes the permit limit.
                var counts = ask.GetProperty("counts").EnumerateArray().Select(count => new
                {
                    key = count.GetProperty("key").GetString(), window = count.GetProperty("window").GetInt64(), previous = 0,
                    mine = count.GetProperty("mine").GetInt64(), others = 5, counting = 2,
                }).ToArray();
                // Clone keeps the ask usable after the handler returns; TrySetResult keeps only
                // the first ask.
                shared.TrySetResult(ask.Clone());
                return Task.FromResult<object?>(new { counts });
            },
        });
        await using var gateway = await GatewayHost.StartAsync(Site("e-" + id));
        var hostname = $"shop.{id}.site.test";

        // This first call is the one the site counts as its own, as mine = 1 shows below.
        await gateway.WaitForAsync(hostname, "/orders/v1/ping", HttpStatusCode.OK);
        var ask = await shared.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Gives the platform's reply time to be applied before the next call.
        await Task.Delay(300);

        // The instance is the enrolment name site-a that Site sets.
        Assert.Equal("site-a", ask.GetProperty("instance").GetString());
        Assert.Equal(1, ask.GetProperty("counts")[0].GetProperty("mine").GetInt64());
        using var request = new HttpRequestMessage(HttpMethod.Get, "/orders/v1/ping") { Headers = { Host = hostname } };
        // 1 counted here plus 5 from others makes 6 against a limit of 5 in the window, so the
        // next call is refused with 429.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await gateway.Client.SendAsync(request)).StatusCode);
    }
}
