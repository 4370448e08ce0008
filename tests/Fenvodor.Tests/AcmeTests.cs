/*
 * Tests the ACME client in two ways. One test runs a whole issuance against a local pebble:
 * register an account, order one name, publish the dns-01 TXT value through a management address,
 * answer the challenge, finalize with a new key, download the chain and revoke it twice. The other
 * tests use FakeAuthority, a message handler that serves a fixed directory for any GET, numbers
 * every POST from 1 and puts the next nonce on every reply. With it they check the single retry
 * after badNonce and how a problem document with Date and Retry-After becomes an AcmeException.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Fenvodor.Acme;
using Xunit;

namespace Fenvodor.Tests;

/// <summary>
/// The ACME client against a local pebble (started by <c>.ci/pebble</c>; its folder is
/// <c>PEBBLE_DIR</c>, default /tmp/pebble), and its two rules against a fake authority.
/// </summary>
public sealed class AcmeTests
{
    /// <summary>
    /// The fake answers any GET with the same directory, so this address is never checked.
    /// </summary>
    private static readonly Uri s_fakeDirectory = new("https://ca.test/dir");

    [Fact]
    public async Task PebbleIssuesForDns01AndRevokes()
    {
        // An unset or empty PEBBLE_DIR falls back to /tmp/pebble, whose cert.pem must hold the
        // certificate pebble serves.
        var folder = Environment.GetEnvironmentVariable("PEBBLE_DIR") is { Length: > 0 } given ? given : "/tmp/pebble";
        using var trusted = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(folder, "cert.pem"));
        // A server certificate is accepted only when its bytes equal cert.pem's; a different
        // certificate, or none, gives false and fails the handshake.
        using var http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.RawData.AsSpan().SequenceEqual(trusted.RawData) == true,
        });
        // The account URL is null here, so NewAccountAsync below registers an account before the
        // order is placed.
        using var acme = new AcmeClient(http, new Uri("https://127.0.0.1:14000/dir"), ECDsa.Create(ECCurve.NamedCurves.nistP256), null);
        // The test posts TXT records here with set-txt and clear-txt, for pebble's dns-01 lookups.
        var management = new Uri("http://127.0.0.1:8055");
        const string name = "acme-tests.test";
        // The record name ends in a dot as a fully qualified name, and the same object is posted
        // to both set-txt and clear-txt.
        var host = new { host = $"_acme-challenge.{name}." };
        var token = CancellationToken.None;

        Assert.StartsWith("https://127.0.0.1:14000/", await acme.NewAccountAsync(null, null, false, token));
        var order = await acme.NewOrderAsync([name], null, token);

        // One identifier must give exactly one authorization; Assert.Single fails otherwise.
        var url = Assert.Single(order.Authorizations);
        var offer = (await acme.AuthorizationAsync(url, token)).Offer("dns-01");
        Assert.NotNull(offer);
        // The TXT value comes from the key authorization of the challenge token, which ties the
        // token to this client's account key.
        var value = AcmeJws.DnsValue(acme.KeyAuthorization(offer.Token));
        (await http.PostAsJsonAsync(new Uri(management, "set-txt"), new { host.host, value }, token)).EnsureSuccessStatusCode();
        // After the response, validation runs on the authority's side, so the status is polled
        // rather than read once.
        await acme.RespondAsync(offer.Url, token);
        // Until returns its last read even if the status never leaves pending, so the Equal below
        // reports the status actually reached.
        var authorization = await Until(() => acme.AuthorizationAsync(url, token), a => a.Status != "pending");
        Assert.Equal("valid", authorization.Status);
        (await http.PostAsJsonAsync(new Uri(management, "clear-txt"), host, token)).EnsureSuccessStatusCode();

        order = await Until(() => acme.OrderAsync(order.Url, token), o => o.Status != "pending");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await acme.FinalizeAsync(order, AcmeCertificates.RequestFor(key, name), token);
        // The wait passes through ready and processing and ends at valid, invalid, or the polling
        // limit.
        order = await Until(() => acme.OrderAsync(order.Url, token), o => o.Status is not ("ready" or "processing"));
        Assert.Equal("valid", order.Status);
        Assert.NotNull(order.Certificate);

        var chain = await acme.CertificateAsync(order.Certificate, token);
        using var certificate = X509Certificate2.CreateFromPem(chain);
        Assert.Equal(name, certificate.GetNameInfo(X509NameType.DnsName, forIssuer: false));
        // The issued certificate must hold the public key of the finalize request's key.
        Assert.True(X509CertificateLoader.LoadCertificate(certificate.RawData).GetECDsaPublicKey()!.ExportSubjectPublicKeyInfo().AsSpan()
            .SequenceEqual(key.ExportSubjectPublicKeyInfo()));

        // The first revocation succeeds; the second is refused with alreadyRevoked, which surfaces
        // as an AcmeException of that type.
        Assert.True(await acme.RevokeAsync(certificate.RawData, token));
        var again = await Assert.ThrowsAsync<AcmeException>(() => acme.RevokeAsync(certificate.RawData, token));
        Assert.Equal("urn:ietf:params:acme:error:alreadyRevoked", again.Type);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public async Task BadNonceIsRetriedOnceWithTheFreshNonce(int refusals)
    {
        // POST number attempt, counted from 1, is refused with badNonce while attempt is at most
        // refusals; a later POST creates the account at acct/1.
        var authority = new FakeAuthority(attempt => attempt <= refusals
            ? Problem(HttpStatusCode.BadRequest, "urn:ietf:params:acme:error:badNonce", "stale nonce")
            : new HttpResponseMessage(HttpStatusCode.Created) { Headers = { Location = new Uri("https://ca.test/acct/1") } });
        using var acme = new AcmeClient(new HttpClient(authority), s_fakeDirectory, ECDsa.Create(ECCurve.NamedCurves.nistP256), null);

        var registering = acme.NewAccountAsync(null, null, false, CancellationToken.None);

        if (refusals == 1)
        {
            Assert.Equal("https://ca.test/acct/1", await registering);
        }
        else
        {
            // With two refusals the client stops after its single retry and throws, and the
            // exception is flagged BadNonce.
            Assert.True((await Assert.ThrowsAsync<AcmeException>(() => registering)).BadNonce);
        }

        // n1 came with the directory, n2 with the first refusal: the retry signs the fresh one.
        Assert.Equal(["n1", "n2"], authority.SignedNonces);
    }

    [Fact]
    public async Task ProblemDocumentIsReadIntoAcmeException()
    {
        // A fixed Date plus a 120-second Retry-After makes RetryAt exactly 2030-01-01 00:02 UTC,
        // whatever the test machine's clock says.
        var date = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var authority = new FakeAuthority(_ =>
        {
            var problem = Problem(HttpStatusCode.TooManyRequests, "urn:ietf:params:acme:error:rateLimited", "too many new orders");
            problem.Headers.Date = date;
            problem.Headers.RetryAfter = new(TimeSpan.FromSeconds(120));
            return problem;
        });
        // An account URL is given, so NewOrderAsync posts at once and its first POST meets the
        // 429.
        using var acme = new AcmeClient(new HttpClient(authority), s_fakeDirectory, ECDsa.Create(ECCurve.NamedCurves.nistP256), "https://ca.test/acct/1");

        var refusal = await Assert.ThrowsAsync<AcmeException>(() => acme.NewOrderAsync(["a.test"], null, CancellationToken.None));

        Assert.Equal("urn:ietf:params:acme:error:rateLimited", refusal.Type);
        Assert.Equal(429, refusal.Status);
        Assert.Contains("too many new orders", refusal.Message);
        Assert.Equal(date.AddSeconds(120), refusal.RetryAt);
    }

    /// <summary>
    /// A problem document: JSON with type and detail, sent as application/problem+json.
    /// </summary>
    private static HttpResponseMessage Problem(HttpStatusCode status, string type, string detail) => new(status)
    {
        Content = new StringContent(new JsonObject { ["type"] = type, ["detail"] = detail }.ToJsonString(), Encoding.UTF8, "application/problem+json"),
    };

    /// <summary>
    /// Reads up to 121 times, 500 ms apart (about a minute), and returns the first value done
    /// accepts or else the last one read.
    /// </summary>
    private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var attempt = 0; ; attempt++)
        {
            var value = await read();
            if (done(value) || attempt == 120)
            {
                return value;
            }

            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Serves the directory and answers every POST (numbered from 1) with <paramref name="answer"/>;
    /// every reply carries the next nonce, n1, n2, ….
    /// </summary>
    private sealed class FakeAuthority(Func<int, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Counts every reply, GET or POST, so the directory reply carries n1 and the POSTs'
        /// replies carry n2, n3 and so on.
        /// </summary>
        private int _nonces;

        /// <summary>
        /// Holds the nonce from each POST's protected header in arrival order; its count is the
        /// attempt number passed to answer.
        /// </summary>
        public List<string> SignedNonces { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            if (request.Method == HttpMethod.Post)
            {
                var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))!;
                // The body is a flattened JWS: protected is base64url-encoded JSON whose nonce
                // field the client signed.
                var header = JsonNode.Parse(Base64Url.DecodeFromChars(body["protected"]!.GetValue<string>()))!;
                SignedNonces.Add(header["nonce"]!.GetValue<string>());
                response = answer(SignedNonces.Count);
            }
            else
            {
                // Any GET, whatever its address, gets the directory.
                response = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("""{"newNonce":"https://ca.test/nonce","newAccount":"https://ca.test/account","newOrder":"https://ca.test/order"}"""),
                };
            }

            // The nonce is added after answer runs, so a refusal carries the fresh nonce a retry
            // must sign.
            response.Headers.Add("Replay-Nonce", $"n{++_nonces}");
            return response;
        }
    }
}
