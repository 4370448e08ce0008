/*
 * Runs whole calls through a real gateway host. Each Gate starts an echo upstream, builds a route
 * table for a random hostname, lets the test reshape it, and starts the host with the
 * DecidedHeader startup filter. It then puts the table on the hub and waits until /orders/v1/ping
 * answers 200 for that hostname. Tests send calls with that Host header and check the status, the
 * decision the filter writes to x-test-decided, and what the echo upstream received. Disposing a
 * Gate deletes its table, and any server certificate, from the hub before stopping the host and
 * the upstream.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Fenvodor.Apim;
using Fenvodor.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Fenvodor.Tests;

/// <summary>The gate, the subscriptions and the limits decide each call through the gateway.</summary>
public sealed class GateTests
{
    // Each response carries the call's refusal, or the subscription it was admitted under, in this test-only header.
    private const string Decided = "x-test-decided";

    [Fact]
    public async Task CredentialsProveTheirSubscriptionsAndAreTakenOffTheCall()
    {
        // Each subscription grants sales/keyed, Subscribe's default, and stores only a SHA-256
        // hash of its secret, which the sent credential must match.
        await using var gate = await Gate.StartAsync(table =>
        {
            AddApi(table, "keyed");
            Subscribe(table, "key", "apikey", new() { ["apiKeyHash"] = SecretHash.Sha256Hex("k1") });
            Subscribe(table, "query", "queryparameter", new() { ["queryParameterHash"] = SecretHash.Sha256Hex("q1") });
            Subscribe(table, "basic", "basic", new() { ["basicHash"] = SecretHash.Sha256Hex("user:pw") });
        });

        // /orders takes no credential: the default table admits the call under the subscription
        // named open.
        var anonymous = await gate.SendAsync("/orders/v1/ping");
        var key = await gate.SendAsync("/keyed/v1/ping", request => request.Headers.Add("X-Api-Key", "k1"));
        // The key rides in the x-api-key query parameter; the echoed query below shows it was cut
        // and a=1 kept.
        var query = await gate.SendAsync("/keyed/v1/ping?a=1&x-api-key=q1");
        var basic = await gate.SendAsync("/keyed/v1/ping", request =>
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("user:pw"))));

        Assert.Equal(new[] { "open", "key", "query", "basic" }, new[] { anonymous, key, query, basic }.Select(DecidedOf));
        var echoes = await Task.WhenAll(new[] { key, query, basic }.Select(EchoUpstream.ReadAsync));
        // No credential reaches the upstream: X-Api-Key is gone from every echo, and Authorization
        // is gone from the Basic call's echo.
        Assert.All(echoes, echo => Assert.False(echo.GetProperty("headers").TryGetProperty("X-Api-Key", out _)));
        Assert.False(echoes[2].GetProperty("headers").TryGetProperty("Authorization", out _));
        Assert.Equal("?a=1", echoes[1].GetProperty("query").GetString());
    }

    [Fact]
    public async Task MissingOrUnknownCredentialIs401AndARefusingSubscription403()
    {
        await using var gate = await Gate.StartAsync(table =>
        {
            AddApi(table, "keyed");
            Subscribe(table, "key", "apikey", new() { ["apiKeyHash"] = SecretHash.Sha256Hex("k1") });
            Subscribe(table, "inactive", "apikey", new() { ["apiKeyHash"] = SecretHash.Sha256Hex("k2") }, active: false);
            Subscribe(table, "expired", "apikey", new() { ["apiKeyHash"] = SecretHash.Sha256Hex("k3") }, expiresAt: DateTimeOffset.UtcNow.AddMinutes(-1));
            // k4's subscription grants only sales/orders, so the key is known but not for
            // sales/keyed.
            Subscribe(table, "other", "apikey", new() { ["apiKeyHash"] = SecretHash.Sha256Hex("k4") }, api: "sales/orders");
        });

        var missing = await gate.SendAsync("/keyed/v1/ping");
        // A call with no credential at all gets 401 no_credential and an ApiKey challenge.
        Assert.Equal((HttpStatusCode.Unauthorized, "no_credential"), (missing.StatusCode, DecidedOf(missing)));
        Assert.Contains(missing.Headers.WwwAuthenticate, challenge => challenge.Scheme == "ApiKey");
        // An unknown key gets 401. A known key gets 403 with the reason when its subscription is
        // inactive, expired a minute ago, or not granted this API.
        foreach (var (key, status, refusal) in new[]
        {
            ("nope", HttpStatusCode.Unauthorized, "unknown_credential"), ("k2", HttpStatusCode.Forbidden, "inactive"),
            ("k3", HttpStatusCode.Forbidden, "expired"), ("k4", HttpStatusCode.Forbidden, "not_granted"),
        })
        {
            var response = await gate.SendAsync("/keyed/v1/ping", request => request.Headers.Add("X-Api-Key", key));
            Assert.Equal((status, refusal), (response.StatusCode, DecidedOf(response)));
        }
    }

    [Fact]
    public async Task OidcTokenIsCheckedAgainstTheKeysPushedInTheTable()
    {
        using var rsa = RSA.Create(2048);
        // The token's kid must match the key set pushed in the table.
        var key = new RsaSecurityKey(rsa) { KeyId = "pushed" };
        const string issuer = "https://issuer.invalid";
        await using var gate = await Gate.StartAsync(table =>
        {
            // The key set travels in the table itself, so no issuer is contacted.
            table["jwks"] = Jwks(rsa, key.KeyId);
            AddApi(table, "keyed");
            Subscribe(table, "oidc", "oidc", new() { ["oidc"] = new JsonObject { ["issuer"] = issuer, ["audience"] = "shop" } });
        });

        // This token was issued an hour ago, expires in ten minutes and is for audience shop; the
        // gateway admits it and drops Authorization before the upstream.
        var admitted = await gate.SendAsync("/keyed/v1/ping", Bearer(Token(key, issuer, "shop")));
        Assert.Equal((HttpStatusCode.OK, "oidc"), (admitted.StatusCode, DecidedOf(admitted)));
        Assert.False((await EchoUpstream.ReadAsync(admitted)).GetProperty("headers").TryGetProperty("Authorization", out _));
        // A token for another audience gets 401, and so does one that expired ten minutes ago
        // (seconds -600).
        Assert.Equal(HttpStatusCode.Unauthorized, (await gate.SendAsync("/keyed/v1/ping", Bearer(Token(key, issuer, "other")))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await gate.SendAsync("/keyed/v1/ping", Bearer(Token(key, issuer, "shop", -600)))).StatusCode);
    }

    [Fact]
    public async Task OidcTokenIsCheckedAgainstTheKeysTheIssuerPublishes()
    {
        using var rsa = RSA.Create(2048);
        var key = new RsaSecurityKey(rsa) { KeyId = "published" };
        using var tlsKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The discovery server's certificate is self-signed and trusted by default by nothing,
        // hence the callback passed in configure below.
        using var served = new CertificateRequest("CN=127.0.0.1", tlsKey, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(1));
        var port = GatewayHost.FreePort();
        // The issuer is the discovery server's own https address, so the token's issuer and the
        // discovery document agree.
        var issuer = $"https://127.0.0.1:{port}";
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(served)));
        await using var discovery = builder.Build();
        // The discovery document points at /jwks on the same server, which serves the public key
        // with kid published.
        discovery.MapGet("/.well-known/openid-configuration", () => Results.Json(new { issuer, jwks_uri = issuer + "/jwks" }));
        discovery.MapGet("/jwks", () => Results.Text(Jwks(rsa, key.KeyId), "application/json"));
        await discovery.StartAsync();

        // The issuer's self-made certificate is trusted by the issuers' client, still guarded, in place of SSL_CERT_FILE.
        await using var gate = await Gate.StartAsync(
            table =>
            {
                AddApi(table, "keyed");
                Subscribe(table, "oidc", "oidc", new() { ["oidc"] = new JsonObject { ["issuer"] = issuer, ["audience"] = "shop" } });
            },
            configure: host => host.Services.AddHttpClient(OidcIssuers.HttpClientName).ConfigurePrimaryHttpMessageHandler(provider =>
                provider.GetRequiredService<UpstreamGuard>().Guarded(
                    new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString() == served.Thumbprint } },
                    "an OpenID Connect issuer of a subscription", null)));

        // To admit this call, the gateway must fetch discovery and keys through the guarded
        // client, which trusts only the certificate whose thumbprint equals served's.
        Assert.Equal(HttpStatusCode.OK, (await gate.SendAsync("/keyed/v1/ping", Bearer(Token(key, issuer, "shop")))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await gate.SendAsync("/keyed/v1/ping", Bearer(Token(key, issuer, "other")))).StatusCode);
    }

    [Fact]
    public async Task ClientCertificateProvesACertificateSubscription()
    {
        // This one authority is put in the table as ca1 and also issues the client certificates.
        var authority = Authority("ca1");
        await using var gate = await Gate.StartTlsAsync(table =>
        {
            // The table-wide mode is none, yet the certificate is still read as a credential for
            // the certificate subscription, as the 200 below shows.
            table["clientCertificate"] = Authorities("none", authority);
            AddApi(table, "keyed");
            // The subscription is proved by a certificate from authority ca1 named client1.
            Subscribe(table, "cert", "certificate", new() { ["certificate"] = new JsonObject { ["authority"] = "ca1", ["name"] = "client1" } });
        });

        var admitted = await gate.SendTlsAsync("/keyed/v1/ping", Client(authority, "client1"));
        Assert.Equal((HttpStatusCode.OK, "cert"), (admitted.StatusCode, DecidedOf(admitted)));
        // A certificate from the same authority under another name matches no subscription: 401
        // unknown_credential.
        var otherName = await gate.SendTlsAsync("/keyed/v1/ping", Client(authority, "client2"));
        Assert.Equal((HttpStatusCode.Unauthorized, "unknown_credential"), (otherName.StatusCode, DecidedOf(otherName)));
        // Sending no certificate gets 401 no_credential, as a missing key does.
        var none = await gate.SendTlsAsync("/keyed/v1/ping", null);
        Assert.Equal((HttpStatusCode.Unauthorized, "no_credential"), (none.StatusCode, DecidedOf(none)));
    }

    [Fact]
    public async Task ClientCertificatesAreJudgedAgainstTheTablesAuthorities()
    {
        var authority = Authority("ca1");
        // This certificate is issued like the others but listed among the table's revoked
        // fingerprints.
        var revoked = Client(authority, "revoked");
        await using var gate = await Gate.StartTlsAsync(table =>
        {
            table["clientCertificate"] = Authorities("none", authority, revoked);
            // The version requires a client certificate, and the next line grants the API to the
            // table's first subscription, so only the certificate rule decides.
            AddApi(table, "certs")["rules"] = new JsonObject { ["clientCertificate"] = new JsonObject { ["mode"] = "required" } };
            ((JsonArray)table["subscriptions"]![0]!["apis"]!).Add("sales/certs");
        });

        Assert.Equal(HttpStatusCode.OK, (await gate.SendTlsAsync("/certs/v1/ping", Client(authority, "client1"))).StatusCode);
        // Each bad certificate gets 403 with its own reason: none sent, an authority absent from
        // the table, a validity that ended thirty days ago, or a revoked one.
        foreach (var (certificate, refusal) in new[]
        {
            (null, "certificate_missing"), (Client(Authority("stranger"), "client1"), "certificate_untrusted"),
            (Client(authority, "client1", expired: true), "certificate_expired"), (revoked, "certificate_revoked"),
        })
        {
            var response = await gate.SendTlsAsync("/certs/v1/ping", certificate);
            Assert.Equal((HttpStatusCode.Forbidden, refusal), (response.StatusCode, DecidedOf(response)));
        }
    }

    [Fact]
    public async Task CallerOutsideTheVersionsNetworksIsTold404()
    {
        await using var gate = await Gate.StartAsync(table =>
        {
            AddApi(table, "narrow")["rules"] = new JsonObject { ["networks"] = new JsonArray("10.0.0.0/8") };
            ((JsonArray)table["subscriptions"]![0]!["apis"]!).Add("sales/narrow");
        });

        var response = await gate.SendAsync("/narrow/v1/ping");
        Assert.Equal((HttpStatusCode.NotFound, "network_refused"), (response.StatusCode, DecidedOf(response)));
    }

    [Fact]
    public async Task CallerOverItsLimitIs429WithRetryAfter()
    {
        await using var gate = await Gate.StartAsync(table =>
        {
            // Two calls per caller per hour. Granting the API to the table's first subscription on
            // the next line lets calls without a credential reach it, as the 200s below show.
            AddApi(table, "callers")["rules"] = new JsonObject { ["callerLimit"] = Limit(2, "01:00:00") };
            ((JsonArray)table["subscriptions"]![0]!["apis"]!).Add("sales/callers");
        });

        Assert.Equal(HttpStatusCode.OK, (await gate.SendAsync("/callers/v1/ping")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await gate.SendAsync("/callers/v1/ping")).StatusCode);
        var refused = await gate.SendAsync("/callers/v1/ping");
        Assert.Equal((HttpStatusCode.TooManyRequests, "caller_limited"), (refused.StatusCode, DecidedOf(refused)));
        // Retry-After must give a positive wait.
        Assert.True(refused.Headers.RetryAfter?.Delta > TimeSpan.Zero);
    }

    [Fact]
    public async Task SubscriptionLimitIsCountedAcrossTwoInstances()
    {
        // Eight calls an hour for k1's subscription, to be counted across both hosts.
        await using var gate = await Gate.StartAsync(Limited(8, "01:00:00"));
        // A second gateway host with instance id 2; it waits until it serves the same hostname's
        // table from the hub.
        await using var second = await Gate.StartHostAsync(["Fenvodor:Apim:InstanceId=2"]);
        await second.WaitForAsync(gate.Hostname, "/orders/v1/ping", HttpStatusCode.OK);

        // Four calls on the first host and five on the second: the ninth call overall is the first
        // past eight, so only the last one is 429.
        var first = await gate.SendManyAsync(4, "/limited/v1/ping", ApiKey("k1"));
        var then = await gate.SendManyAsync(5, "/limited/v1/ping", ApiKey("k1"), second);

        Assert.Equal(new[] { 200, 200, 200, 200 }, first.Select(response => (int)response.StatusCode));
        Assert.Equal(new[] { 200, 200, 200, 200, 429 }, then.Select(response => (int)response.StatusCode));
        Assert.True(then[^1].Headers.RetryAfter?.Delta > TimeSpan.Zero);
    }

    [Fact]
    public async Task SubscriptionLimitIsCountedAloneWhileNatsIsDown()
    {
        // A limit of three; the host is then restarted with no reachable message server.
        await using var gate = await Gate.StartAsync(Limited(3, "01:00:00"));
        // The same home, so the saved table is served, and a message server that is not there.
        var home = gate.Host.Home;
        await gate.Host.DisposeAsync();
        // Nothing listens on loopback port 1, so the new host cannot share counts and serves the
        // table saved in the reused home.
        gate.Host = await Gate.StartHostAsync(["Fenvodor:Nats:Url=nats://127.0.0.1:1"], home: home);
        await gate.Host.WaitForAsync(gate.Hostname, "/orders/v1/ping", HttpStatusCode.OK);

        // Three permits pass and the fourth call is 429, counted on this instance alone.
        var responses = await gate.SendManyAsync(4, "/limited/v1/ping", ApiKey("k1"));

        Assert.Equal(new[] { 200, 200, 200, 429 }, responses.Select(response => (int)response.StatusCode));
        // The instance state must record that it counted alone.
        Assert.True(gate.Host.App.Services.GetRequiredService<ApimInstanceState>().CountingAlone);
    }

    [Fact]
    public async Task LimitsReachedAdmitAgainOnceTheirWindowRollsOver()
    {
        // The gateway reads its time from this clock, registered as its TimeProvider below, so
        // windows roll over without waiting.
        var clock = new ManualClock();
        await using var gate = await Gate.StartAsync(
            table =>
            {
                // limited admits two calls per minute for k1; callers admits one per minute per
                // caller.
                Limited(2, "00:01:00")(table);
                AddApi(table, "callers")["rules"] = new JsonObject { ["callerLimit"] = Limit(1, "00:01:00") };
                ((JsonArray)table["subscriptions"]![0]!["apis"]!).Add("sales/callers");
            },
            configure: builder => builder.Services.AddSingleton<TimeProvider>(clock));

        var limited = await gate.SendManyAsync(3, "/limited/v1/ping", ApiKey("k1"));
        var callers = await gate.SendManyAsync(2, "/callers/v1/ping");
        // limited gives 200, 200, 429; callers gives 200, 429.
        Assert.Equal(new[] { 200, 200, 429, 200, 429 }, limited.Concat(callers).Select(response => (int)response.StatusCode));

        // Two minutes on, both one-minute windows have passed, so each API admits again.
        clock.Now += TimeSpan.FromMinutes(2);

        Assert.Equal(HttpStatusCode.OK, (await gate.SendAsync("/limited/v1/ping", ApiKey("k1"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await gate.SendAsync("/callers/v1/ping")).StatusCode);
    }

    [Fact]
    public async Task BodyOverTheTablesLimitIs413WithItsText()
    {
        // The table's body limit is 16 bytes, written 16B.
        await using var gate = await Gate.StartAsync(table => table["maxRequestSize"] = "16B");

        // 17 bytes is one over the limit and refused; exactly 16 is admitted, so a body at the
        // limit passes.
        var refused = await gate.SendAsync("/orders/v1/ping", request => request.Content = new StringContent(new string('x', 17)));
        var admitted = await gate.SendAsync("/orders/v1/ping", request => request.Content = new StringContent(new string('x', 16)));

        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, refused.StatusCode);
        Assert.Equal("The request body is over this API's limit of 16 bytes. Send a smaller body.", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, admitted.StatusCode);
    }

    [Fact]
    public async Task CallersCookiesAreRemoved()
    {
        await using var gate = await Gate.StartAsync();

        var response = await gate.SendAsync("/orders/v1/ping", request => request.Headers.Add("Cookie", "session=secret"));

        // The caller's Cookie header never reaches the upstream.
        Assert.False((await EchoUpstream.ReadAsync(response)).GetProperty("headers").TryGetProperty("Cookie", out _));
    }

    /// <summary>
    /// Null when the response has no decision header; Single throws if the header holds more than
    /// one value.
    /// </summary>
    private static string? DecidedOf(HttpResponseMessage response) =>
        response.Headers.TryGetValues(Decided, out var values) ? values.Single() : null;

    private static Action<HttpRequestMessage> ApiKey(string key) => request => request.Headers.Add("X-Api-Key", key);

    private static Action<HttpRequestMessage> Bearer(string token) =>
        request => request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

    /// <summary>
    /// permitLimit calls per window, with the window written as hh:mm:ss.
    /// </summary>
    private static JsonObject Limit(int permits, string window) => new() { ["permitLimit"] = permits, ["window"] = window };

    /// <summary>The API <c>limited</c>, limited as given and opened by the API key <c>k1</c>.</summary>
    private static Action<JsonObject> Limited(int permits, string window) => table =>
    {
        // The limit goes on the version's rateLimit; the only subscription granted the API is
        // k1's.
        AddApi(table, "limited")["rateLimit"] = Limit(permits, window);
        Subscribe(table, "key", "apikey", new() { ["apiKeyHash"] = SecretHash.Sha256Hex("k1") }, api: "sales/limited");
    };

    /// <summary>Adds an API at <c>/{prefix}/v1</c> to the same upstream and returns its version.</summary>
    private static JsonObject AddApi(JsonObject table, string prefix)
    {
        // Reads the address of destination d1 in the version's first cluster, so the new API
        // reaches the same echo upstream.
        var upstream = (string)Hub.Version(table)["clusters"]![0]!["destinations"]!["d1"]!["address"]!;
        var api = Hub.Api((string)table["gatewayUid"]!, (string)table["hostnames"]![0]!, upstream, prefix);
        ((JsonArray)table["apis"]!).Add(api);
        // The first version is returned so callers can add rules or a rateLimit to it.
        return api["versions"]![0]!.AsObject();
    }

    /// <summary>Adds a subscription to <paramref name="api"/>, by default the API <c>sales/keyed</c>.</summary>
    private static void Subscribe(JsonObject table, string uid, string type, JsonObject credential, bool active = true,
        DateTimeOffset? expiresAt = null, string api = "sales/keyed") =>
        ((JsonArray)table["subscriptions"]!).Add(new JsonObject
        {
            ["uid"] = uid, ["name"] = uid, ["type"] = type, ["apis"] = new JsonArray(api), ["active"] = active,
            ["expiresAt"] = expiresAt?.ToString("O"), ["additionalHeaders"] = new JsonObject(), ["credential"] = credential,
        });

    /// <summary>
    /// A key set holding only the RSA public key: modulus and exponent base64url-encoded, marked
    /// for signing, under the given kid.
    /// </summary>
    private static string Jwks(RSA rsa, string kid)
    {
        var parameters = rsa.ExportParameters(false);
        return new JsonObject
        {
            ["keys"] = new JsonArray(new JsonObject
            {
                ["kty"] = "RSA", ["use"] = "sig", ["kid"] = kid,
                ["n"] = Base64UrlEncoder.Encode(parameters.Modulus), ["e"] = Base64UrlEncoder.Encode(parameters.Exponent),
            }),
        }.ToJsonString();
    }

    /// <summary>
    /// IssuedAt and NotBefore lie an hour back. seconds sets the expiry from now, and a negative
    /// value gives an expired token; the token is signed RS256 with the given key.
    /// </summary>
    private static string Token(SecurityKey key, string issuer, string audience, int seconds = 600) =>
        new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer, Audience = audience, IssuedAt = DateTime.UtcNow.AddHours(-1), NotBefore = DateTime.UtcNow.AddHours(-1),
            Expires = DateTime.UtcNow.AddSeconds(seconds), SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
        });

    /// <summary>
    /// A self-signed authority: basic constraints mark it a CA and key usage lets it sign
    /// certificates. It is valid from 90 days ago to 90 days ahead.
    /// </summary>
    internal static X509Certificate2 Authority(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-90), DateTimeOffset.UtcNow.AddDays(90));
    }

    private static X509Certificate2 Client(X509Certificate2 authority, string name, bool expired = false)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        // Extended key usage for client authentication, as a TLS client certificate carries.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        // Each certificate is valid for 30 days from its start. A normal one starts a day ago and
        // is current; an expired one starts sixty days ago and ended thirty days ago.
        var from = DateTimeOffset.UtcNow.AddDays(expired ? -60 : -1);
        // A random 8-byte serial number.
        using var issued = request.Create(authority, from, from.AddDays(30), RandomNumberGenerator.GetBytes(8));
        using var withKey = issued.CopyWithPrivateKey(key);
        // The certificate is exported to PFX with its key and loaded back, so the returned
        // certificate holds its private key.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }

    /// <summary>The table's client-certificate setting with one authority, <c>ca1</c>, and the certificates it revoked.</summary>
    private static JsonObject Authorities(string mode, X509Certificate2 authority, params X509Certificate2[] revoked) => new()
    {
        ["mode"] = mode,
        ["authorities"] = new JsonArray(new JsonObject
        {
            ["name"] = "ca1", ["certificates"] = new JsonArray(authority.ExportCertificatePem()),
            ["revoked"] = new JsonArray(revoked.Select(certificate => (JsonNode)Convert.ToHexString(SHA256.HashData(certificate.RawData))).ToArray()),
        }),
    };

    /// <summary>A clock the test moves; timers still run on the system's.</summary>
    private sealed class ManualClock : TimeProvider
    {
        /// <summary>
        /// Starts at the real time; tests move it forward by setting Now.
        /// </summary>
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Only GetUtcNow is overridden, so the gateway's readings of the time follow Now while
        /// timers and delays keep the system clock.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>Writes the call's refusal, or the subscription it was admitted under, to <see cref="Decided"/>.</summary>
    private sealed class DecidedHeader : IStartupFilter
    {
        /// <summary>
        /// The middleware is added before next(app) builds the rest of the pipeline, so it wraps
        /// every later middleware.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, call) =>
            {
                // OnStarting runs just before the headers go out, after the gateway has refused
                // the call or matched a subscription.
                context.Response.OnStarting(() =>
                {
                    // A refusal wins; otherwise the header gets the name of the matched
                    // subscription, if there is one.
                    context.Response.Headers[Decided] = GatewayCall.Of(context).Refusal ?? context.Features.Get<SubscriptionMatch>()?.Subscription.Name;
                    return Task.CompletedTask;
                });
                return call(context);
            });
            next(app);
        };
    }

    /// <summary>An upstream, a gateway and the table it serves for a hostname of the test's own.</summary>
    private sealed class Gate : IAsyncDisposable
    {
        /// <summary>
        /// Port of the https entrance. It stays zero until StartTlsAsync sets it, and DisposeAsync
        /// reads it to know a server certificate was put.
        /// </summary>
        private int _tlsPort;
        public required EchoUpstream Upstream { get; init; }
        /// <summary>
        /// Settable because a test replaces the host with one restarted on the same home.
        /// </summary>
        public required GatewayHost Host { get; set; }
        public required JsonObject Table { get; init; }
        /// <summary>
        /// The table's first hostname, sent as Host on every call so the gateway picks this table.
        /// </summary>
        public string Hostname => (string)Table["hostnames"]![0]!;

        public static async Task<Gate> StartAsync(Action<JsonObject>? shape = null, string[]? settings = null, Action<WebApplicationBuilder>? configure = null)
        {
            var upstream = await EchoUpstream.StartAsync();
            // Eight hex characters of a new GUID keep each test's table uid and hostname apart.
            var id = Guid.NewGuid().ToString("N")[..8];
            var table = Hub.Table("gate-" + id, $"gate{id}.shop.test", upstream.Address);
            // The test's changes land before the host starts and before the table is put, so the
            // first table the gateway serves already has them.
            shape?.Invoke(table);
            var gate = new Gate { Upstream = upstream, Table = table, Host = await StartHostAsync(settings, configure) };
            await Hub.PutTableAsync(table);
            // The gate is ready only once the default /orders API answers 200 for this hostname.
            await gate.Host.WaitForAsync(gate.Hostname, "/orders/v1/ping", HttpStatusCode.OK);
            return gate;
        }

        /// <summary>A gateway with the https entrance <c>secure</c>, serving a certificate that asks for the caller's.</summary>
        public static async Task<Gate> StartTlsAsync(Action<JsonObject> shape)
        {
            // A free port for the https entrance, handed to the host as the secure entrance's URL
            // in the settings below.
            var port = GatewayHost.FreePort();
            var gate = await StartAsync(
                table =>
                {
                    // The hostname is served on both the public and the secure entrance.
                    table["entrances"] = new JsonArray("public", "secure");
                    // The certificate record for the hostname asks callers for a client
                    // certificate; its chain and key are put on the hub below.
                    table["certificates"] = new JsonArray(new JsonObject
                    {
                        ["hostname"] = table["hostnames"]![0]!.GetValue<string>(), ["fingerprint"] = "hub", ["asksClientCertificate"] = true,
                    });
                    // The test's shape runs last, so it may change these defaults.
                    shape(table);
                },
                ["Fenvodor:Apim:Entrances:0:Name=secure", $"Fenvodor:Apim:Entrances:0:Url=https://127.0.0.1:{port}"]);
            gate._tlsPort = port;
            using var certificate = TlsTests.Certificate(gate.Hostname);
            // The server certificate goes under its own hub key, which DisposeAsync deletes.
            await Hub.PutAsync(gate.CertificateKey, new JsonObject
            {
                ["hostname"] = gate.Hostname, ["chain"] = certificate.ExportCertificatePem(), ["key"] = certificate.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem(),
            });
            // Makes a call without a client certificate up to 101 times, 100 ms apart, until the
            // https entrance answers; any HTTP answer counts, and after the last attempt the
            // HttpRequestException escapes.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await gate.SendTlsAsync("/orders/v1/ping", null);
                    return gate;
                }
                catch (HttpRequestException) when (attempt < 100)
                {
                    await Task.Delay(100);
                }
            }
        }

        public static Task<GatewayHost> StartHostAsync(string[]? settings = null, Action<WebApplicationBuilder>? configure = null, string? home = null) =>
            GatewayHost.StartAsync(settings, builder =>
            {
                // Every host started here writes the decision header.
                builder.Services.AddSingleton<IStartupFilter, DecidedHeader>();
                configure?.Invoke(builder);
            }, home);

        private string CertificateKey => "servercert." + TlsTests.Key(Hostname);

        public async Task<HttpResponseMessage> SendAsync(string path, Action<HttpRequestMessage>? prepare = null, GatewayHost? via = null)
        {
            // Host carries the test's hostname, while the address is the one the host's client
            // uses.
            using var request = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { Host = Hostname } };
            prepare?.Invoke(request);
            // The call is a GET without a body and becomes a POST once prepare has added content.
            request.Method = request.Content is null ? HttpMethod.Get : HttpMethod.Post;
            return await (via ?? Host).Client.SendAsync(request);
        }

        public async Task<HttpResponseMessage[]> SendManyAsync(int count, string path, Action<HttpRequestMessage>? prepare = null, GatewayHost? via = null)
        {
            var responses = new HttpResponseMessage[count];
            for (var index = 0; index < count; index++)
            {
                responses[index] = await SendAsync(path, prepare, via);
                // Lets a write of the shared counts behind a call end before the next call.
                await Task.Delay(100);
            }

            return responses;
        }

        /// <summary>Calls through the https entrance on a connection of its own, presenting <paramref name="certificate"/>.</summary>
        public async Task<HttpResponseMessage> SendTlsAsync(string path, X509Certificate2? certificate)
        {
            // A new client per call gives each call its own TLS handshake. Any server certificate
            // is accepted, and the given client certificate is presented; with null, none is sent.
            using var client = new HttpClient(new SocketsHttpHandler
            {
                ConnectCallback = async (_, token) =>
                {
                    // Connects to the entrance on loopback whatever the URL's host, so the URL can
                    // carry the test's hostname for SNI and Host without DNS.
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(IPAddress.Loopback, _tlsPort, token);
                    return new NetworkStream(socket, ownsSocket: true);
                },
                SslOptions =
                {
                    RemoteCertificateValidationCallback = (_, _, _, _) => true,
                    LocalCertificateSelectionCallback = (_, _, _, _, _) => certificate!,
                },
            });
            return await client.GetAsync($"https://{Hostname}:{_tlsPort}{path}");
        }

        public async ValueTask DisposeAsync()
        {
            // Removes the table from the hub, so later tests do not meet it.
            await Hub.DeleteAsync($"routetable.{Table["gatewayUid"]}");
            if (_tlsPort != 0)
            {
                await Hub.DeleteAsync(CertificateKey);
            }

            // The host stops only after its hub keys are gone, and the upstream stops last.
            await Host.DisposeAsync();
            await Upstream.DisposeAsync();
        }
    }
}
