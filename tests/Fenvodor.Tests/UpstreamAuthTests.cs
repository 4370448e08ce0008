/*
 * Tests how the gateway authenticates to a version's upstream. Served starts a gateway and puts a
 * table whose single version carries the given authentication type and parameters; it then reads
 * back the Authorization header the echo upstream saw. TokenEndpoint is a loopback token server
 * that grants numbered tokens t1, t2 and so on to the requests its predicate accepts, and counts
 * them. That count shows whether a token was reused or renewed. Other tests check that the
 * upstream guard refuses protected or loopback addresses, and that a version with unusable
 * authentication settings is not served.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenvodor.Apim;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Fenvodor.Tests;

/// <summary>The gateway fetches tokens for a version's upstream, reuses and renews them, and keeps off guarded addresses.</summary>
public sealed class UpstreamAuthTests
{
    private const string Secret = "s3cret";

    [Fact]
    public async Task ClientCredentialsTokenIsFetchedOnceAndABadSecretIsNamed()
    {
        // SecretGrantedAsync grants only a client_credentials request whose Basic header encodes
        // gw-client and this secret.
        await using var tokens = await TokenEndpoint.StartAsync(SecretGrantedAsync);
        await using var upstream = await EchoUpstream.StartAsync();
        await using var served = await Served.StartAsync(upstream.Address, "oidc", ClientSecret(tokens.Address, Secret));

        Assert.Equal("Bearer t1", await served.AuthorizationAsync());
        Assert.Equal("Bearer t1", await served.AuthorizationAsync());
        // The second call reused the cached token, so the endpoint issued only one.
        Assert.Equal(1, tokens.Issued);

        // Asks UpstreamTokens directly with the wrong secret; the endpoint's 401 surfaces as an
        // HttpRequestException whose message names the endpoint and status.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => served.Gateway.App.Services.GetRequiredService<UpstreamTokens>()
            .GetAsync("bad", ClientCredentialsTransform.GrantOf(ClientSecret(tokens.Address, "wrong"))));
        Assert.Equal($"The token endpoint '{tokens.Address}' refused the gateway's client credentials with status 401. Check the API version's client id and secret.", refused.Message);
    }

    [Fact]
    public async Task ClientAssertionSignedWithTheVersionsKeyGetsTheToken()
    {
        using var key = RSA.Create(2048);
        // Grants only when the client id and assertion type match and the assertion validates
        // against the public half of key, with gw-client as its issuer.
        await using var tokens = await TokenEndpoint.StartAsync(async (request, form) => form["client_id"] == "gw-client"
            && form["client_assertion_type"] == "urn:ietf:params:oauth:client-assertion-type:jwt-bearer"
            && await SignedAsync(form["client_assertion"].ToString(), key, "gw-client", request));
        await using var upstream = await EchoUpstream.StartAsync();
        await using var served = await Served.StartAsync(upstream.Address, "oidc", new()
        {
            ["tokenEndpoint"] = tokens.Address, ["clientId"] = "gw-client", ["clientCredentialStyle"] = "PrivateKeyJwt",
            ["signingKey"] = key.ExportPkcs8PrivateKeyPem(), ["signingAlgorithm"] = "PS256", ["assertionLifetime"] = "120",
        });

        // Getting t1 shows the PS256 assertion signed with the version's key was accepted.
        Assert.Equal("Bearer t1", await served.AuthorizationAsync());
    }

    [Fact]
    public async Task JwtBearerGrantOfAServiceAccountGetsTheToken()
    {
        using var key = RSA.Create(2048);
        // A jwt-bearer grant whose assertion must be issued by the service account's email and
        // signed by its key.
        await using var tokens = await TokenEndpoint.StartAsync(async (request, form) =>
            form["grant_type"] == "urn:ietf:params:oauth:grant-type:jwt-bearer" && await SignedAsync(form["assertion"].ToString(), key, "sa@ua.test", request));
        // The service account is passed as one serialized JSON string under the serviceAccount
        // parameter.
        var serviceAccount = new JsonObject
        {
            ["client_email"] = "sa@ua.test", ["token_uri"] = tokens.Address, ["private_key_id"] = "k1", ["private_key"] = key.ExportPkcs8PrivateKeyPem(),
        };
        await using var upstream = await EchoUpstream.StartAsync();
        await using var served = await Served.StartAsync(upstream.Address, "jwt-bearer", new() { ["serviceAccount"] = serviceAccount.ToJsonString() });

        Assert.Equal("Bearer t1", await served.AuthorizationAsync());
    }

    [Fact]
    public async Task TokenTheUpstreamRefusesIsRenewedAndTheCallRetried()
    {
        await using var tokens = await TokenEndpoint.StartAsync(SecretGrantedAsync);
        // Answers 401 to a call carrying t1 and 200 to any other.
        await using var upstream = await EchoUpstream.StartAsync(context =>
        {
            var admitted = context.Request.Headers.Authorization != "Bearer t1";
            context.Response.StatusCode = admitted ? 200 : 401;
            return Task.FromResult(admitted);
        });
        await using var served = await Served.StartAsync(upstream.Address, "oidc", ClientSecret(tokens.Address, Secret));

        // The first call with t1 is refused, the gateway fetches t2 and retries, so the caller
        // sees t2 and the endpoint issued two tokens.
        Assert.Equal("Bearer t2", await served.AuthorizationAsync());
        Assert.Equal(2, tokens.Issued);
    }

    [Fact]
    public async Task GuardRefusesAProtectedOrLoopbackUpstream()
    {
        var reached = 0;
        // Counts every request the upstream receives; Interlocked because requests may arrive on
        // several threads.
        await using var upstream = await EchoUpstream.StartAsync(_ => Task.FromResult(Interlocked.Increment(ref reached) > 0));

        // Starts a gateway for each setting in turn, one listing the upstream's own address as
        // protected and one refusing loopback; both must answer 502.
        foreach (var setting in new[] { $"Fenvodor:Apim:UpstreamGuard:ProtectedEndpoints:0=127.0.0.1:{new Uri(upstream.Address).Port}", "Fenvodor:Apim:UpstreamGuard:RefuseLoopback=true" })
        {
            await using var served = await Served.StartAsync(upstream.Address, null, null, setting);
            Assert.Equal(HttpStatusCode.BadGateway, (await served.Gateway.WaitForAsync(served.Host, "/orders/v1/ping", HttpStatusCode.BadGateway)).StatusCode);
        }

        // Neither gateway reached the upstream.
        Assert.Equal(0, reached);

        // The upstream serves as a loopback proxy for one call; a call the proxy bypasses to that same endpoint is still refused.
        await using var gateway = await GatewayHost.StartAsync();
        // Guarded wraps a handler whose proxy is the loopback upstream and bypasses local
        // addresses, with loopback refused.
        using var proxied = new HttpClient(gateway.App.Services.GetRequiredService<UpstreamGuard>().Guarded(
            new SocketsHttpHandler { Proxy = new WebProxy(upstream.Address, BypassOnLocal: true) }, "a proxied token endpoint", null, refuseLoopback: true));
        // The target is not local, so the call goes through the proxy, which is allowed even
        // though the proxy itself is on loopback.
        Assert.Equal(HttpStatusCode.OK, (await proxied.GetAsync("http://192.0.2.1/token")).StatusCode);
        // The loopback address bypasses the proxy and goes direct, and the guard refuses it.
        await Assert.ThrowsAsync<HttpRequestException>(() => proxied.GetAsync(upstream.Address));
        // Only the proxied call reached the upstream.
        Assert.Equal(1, reached);
    }

    [Fact]
    public async Task VersionWhoseAuthenticationLacksASettingIsNotServed()
    {
        await using var upstream = await EchoUpstream.StartAsync();
        await using var gateway = await GatewayHost.StartAsync();
        var uid = "ua-" + Guid.NewGuid().ToString("N")[..8];
        var table = Hub.Table(uid, uid + ".test", upstream.Address);
        using var ecKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Adds the stock and keys APIs beside orders, so the table holds apis 0 orders, 1 stock
        // and 2 keys, all subscribed.
        foreach (var prefix in new[] { "stock", "keys" })
        {
            table["apis"]!.AsArray().Add(Hub.Api(uid, uid + ".test", upstream.Address, prefix));
            table["subscriptions"]![0]!["apis"]!.AsArray().Add("sales/" + prefix);
        }

        // The orders version gets oidc parameters with no clientSecret.
        Hub.Version(table)["authentication"] = new JsonObject { ["type"] = "oidc", ["parameters"] = new JsonObject { ["tokenEndpoint"] = "http://127.0.0.1:1/token", ["clientId"] = "gw-client" } };
        // An EC key can't sign RS256, the algorithm when none is named.
        table["apis"]![2]!["versions"]![0]!["authentication"] = new JsonObject { ["type"] = "oidc", ["parameters"] = new JsonObject
        {
            ["tokenEndpoint"] = "http://127.0.0.1:1/token", ["clientId"] = "gw-client", ["clientCredentialStyle"] = "PrivateKeyJwt", ["signingKey"] = ecKey.ExportPkcs8PrivateKeyPem(),
        } };
        await Hub.PutTableAsync(table);

        // The version beside them is served, so the table was read; the one without a clientSecret and the one whose key can't sign are not.
        Assert.Equal(HttpStatusCode.OK, (await gateway.WaitForAsync(uid + ".test", "/stock/v1/ping", HttpStatusCode.OK)).StatusCode);
        foreach (var path in new[] { "/orders/v1/ping", "/keys/v1/ping" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { Host = uid + ".test" } };
            // Both the version without a secret and the one with the EC key answer 404, as if they
            // had no route.
            Assert.Equal(HttpStatusCode.NotFound, (await gateway.Client.SendAsync(request)).StatusCode);
        }

        await Hub.DeleteAsync($"routetable.{uid}");
    }

    private static Dictionary<string, string> ClientSecret(string endpoint, string secret) =>
        new() { ["tokenEndpoint"] = endpoint, ["clientId"] = "gw-client", ["clientSecret"] = secret };

    /// <summary>
    /// Grants only client_credentials with HTTP Basic credentials gw-client:s3cret, base64 encoded
    /// from UTF-8.
    /// </summary>
    private static Task<bool> SecretGrantedAsync(HttpRequest request, IFormCollection form) => Task.FromResult(form["grant_type"] == "client_credentials"
        && request.Headers.Authorization == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("gw-client:" + Secret)));

    /// <summary>Whether the assertion is signed by the key, issued by the issuer and meant for this token endpoint.</summary>
    private static async Task<bool> SignedAsync(string assertion, RSA key, string issuer, HttpRequest request) =>
        (await new JsonWebTokenHandler().ValidateTokenAsync(assertion, new TokenValidationParameters
        {
            IssuerSigningKey = new RsaSecurityKey(RSA.Create(key.ExportParameters(false))),
            ValidIssuer = issuer,
            ValidAudience = $"{request.Scheme}://{request.Host}{request.Path}",
        })).IsValid;

    /// <summary>A gateway serving one table whose version authenticates to the upstream as given; disposing deletes the table.</summary>
    private sealed class Served(GatewayHost gateway, string gatewayUid, string host) : IAsyncDisposable
    {
        public GatewayHost Gateway => gateway;
        public string Host => host;

        /// <summary>
        /// The optional setting is a single configuration entry for the gateway host.
        /// </summary>
        public static async Task<Served> StartAsync(string upstream, string? type, Dictionary<string, string>? parameters, string? setting = null)
        {
            var gateway = await GatewayHost.StartAsync(setting is null ? null : [setting]);
            var uid = "ua-" + Guid.NewGuid().ToString("N")[..8];
            var table = Hub.Table(uid, uid + ".test", upstream);
            // A null type leaves the version with a null authentication.
            Hub.Version(table)["authentication"] = type is null ? null : new JsonObject { ["type"] = type, ["parameters"] = JsonSerializer.SerializeToNode(parameters) };
            await Hub.PutTableAsync(table);
            return new Served(gateway, uid, uid + ".test");
        }

        /// <summary>The Authorization header the upstream saw on a call through the gateway.</summary>
        public async Task<string?> AuthorizationAsync()
        {
            // Waits for a 200 through the gateway, then parses the echo of the request the
            // upstream received.
            var echo = await EchoUpstream.ReadAsync(await gateway.WaitForAsync(host, "/orders/v1/ping", HttpStatusCode.OK));
            return echo.GetProperty("headers").GetProperty("Authorization").GetString();
        }

        public async ValueTask DisposeAsync()
        {
            // Deletes the table before disposing the gateway.
            await Hub.DeleteAsync($"routetable.{gatewayUid}");
            await gateway.DisposeAsync();
        }
    }

    /// <summary>A token endpoint on a free loopback port granting t1, t2, … to the token requests <c>grants</c> admits, refusing others with 401.</summary>
    private sealed class TokenEndpoint(WebApplication app, string address) : IAsyncDisposable
    {
        /// <summary>
        /// Incremented with Interlocked by the request handler; it numbers the tokens and counts
        /// the grants.
        /// </summary>
        private int _issued;

        public string Address => address;
        public int Issued => _issued;

        public static async Task<TokenEndpoint> StartAsync(Func<HttpRequest, IFormCollection, Task<bool>> grants)
        {
            var port = GatewayHost.FreePort();
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            var app = builder.Build();
            // The address includes the /token path, so it can be used directly as a token
            // endpoint.
            var endpoint = new TokenEndpoint(app, $"http://127.0.0.1:{port}/token");
            // A granted request gets t followed by the new count with a one-hour lifetime, so a
            // cached token stays valid for the whole test; any other request gets invalid_client
            // with status 401.
            app.MapPost("/token", async (HttpRequest request) => await grants(request, await request.ReadFormAsync())
                ? Results.Json(new { access_token = "t" + Interlocked.Increment(ref endpoint._issued), expires_in = 3600 })
                : Results.Json(new { error = "invalid_client" }, statusCode: 401));
            await app.StartAsync();
            return endpoint;
        }

        public async ValueTask DisposeAsync() => await app.DisposeAsync();
    }
}
