/*
 * Tests the gateway's https entrance against certificates and ACME challenges. TlsGateway starts a
 * gateway with one https entrance on a free port and puts a route table for a random hostname into
 * the hub. It records each servercert key it writes and deletes all of them, along with the table,
 * when disposed. HandshakeAsync opens a raw TLS client to the entrance with a chosen SNI name and
 * an optional ALPN protocol, accepts any certificate and returns it, or returns null when the
 * handshake fails. WaitServedAsync repeats that until the name is served or refused, because hub
 * changes reach the gateway asynchronously.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Fenvodor.Acme;
using Fenvodor.Apim;
using Fenvodor.Contracts.Wire;
using Fenvodor.Nats;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Fenvodor.Tests;

/// <summary>An https entrance serves the hub's certificates by SNI and answers acme-tls/1 from pending challenges.</summary>
public sealed class TlsTests
{
    [Fact]
    public async Task CertificatePutIntoNatsIsServedBySni()
    {
        await using var gateway = await TlsGateway.StartAsync();
        var (port, hostname) = (gateway.Port, gateway.Hostname);
        var certificate = Certificate(hostname);

        // The record sits under the hostname's own key and names that same hostname.
        await gateway.PutCertificateAsync(hostname, hostname, certificate);

        Assert.Equal(certificate.Thumbprint, (await WaitServedAsync(port, hostname))?.Thumbprint);
        await Hub.DeleteAsync("servercert." + Key(hostname));
        // Waits until the handshake is refused, so a deleted record stops being served.
        await WaitServedAsync(port, hostname, served: false);
    }

    [Fact]
    public async Task UnknownNameAndRecordNamingAnotherHostAreRefused()
    {
        await using var gateway = await TlsGateway.StartAsync();
        var (port, hostname) = (gateway.Port, gateway.Hostname);
        var (other, marker) = ("other." + hostname, "marker." + hostname);
        // All three names belong to the table, so the refusal of other can only come from its
        // record naming a different host.
        gateway.Table["hostnames"] = new JsonArray(hostname, other, marker);
        await Hub.PutTableAsync(gateway.Table);
        var certificate = Certificate(hostname);
        await gateway.PutCertificateAsync(hostname, hostname, certificate);
        await WaitServedAsync(port, hostname);

        // A record at other's key naming hostname; the marker put after it is served once it was read.
        await gateway.PutCertificateAsync(other, hostname, Certificate(hostname));
        await gateway.PutCertificateAsync(marker, marker, Certificate(marker));
        await WaitServedAsync(port, marker);

        // Other's key holds a record naming hostname, so a handshake for other gets no
        // certificate.
        Assert.Null(await HandshakeAsync(port, other));
        // Hostname keeps its first certificate, not the second one named hostname but stored under
        // other's key.
        Assert.Equal(certificate.Thumbprint, (await HandshakeAsync(port, hostname))?.Thumbprint);
        Assert.Null(await HandshakeAsync(port, "unknown-" + hostname));
    }

    [Fact]
    public async Task AcmeTlsIsAnsweredOnlyFromAPendingChallenge()
    {
        await using var gateway = await TlsGateway.StartAsync();
        var (port, hostname) = (gateway.Port, gateway.Hostname);
        await gateway.PutCertificateAsync(hostname, hostname, Certificate(hostname));
        await WaitServedAsync(port, hostname);
        var challenges = gateway.Host.App.Services.GetRequiredService<AcmeChallenges>();

        // Without a pending challenge, an acme-tls/1 handshake is refused even though the name has
        // a certificate.
        Assert.Null(await HandshakeAsync(port, hostname, EntranceConnection.AcmeTls));

        // Builds the challenge certificate and key for the key authorization "token.thumbprint".
        var (pem, key) = AcmeCertificates.TlsAlpnChallenge(hostname, "token.thumbprint", DateTimeOffset.UtcNow);
        challenges.Set(hostname, new AcmeChallenge(hostname, pem, key, "token", new CertificateClaim("test", DateTimeOffset.UtcNow)));
        var answered = await HandshakeAsync(port, hostname, EntranceConnection.AcmeTls);
        // Indexing Extensions by an OID gives null when the extension is missing, so NotNull
        // requires the ACME identifier extension on the answered certificate.
        Assert.NotNull(answered?.Extensions[AcmeCertificates.AcmeIdentifierOid]);

        challenges.Remove(hostname);
        // Once the challenge is removed, acme-tls/1 is refused again.
        Assert.Null(await HandshakeAsync(port, hostname, EntranceConnection.AcmeTls));
    }

    /// <summary>
    /// Hub keys use the encoded hostname; a name KeyEncoding can't encode throws instead of
    /// producing a key.
    /// </summary>
    internal static string Key(string hostname) => KeyEncoding.TryEncode(hostname, out var key) ? key : throw new ArgumentException(hostname);

    /// <summary>
    /// A self-signed P-256 certificate with the hostname as CN and DNS SAN, valid from an hour ago
    /// to a day from now.
    /// </summary>
    internal static X509Certificate2 Certificate(string hostname)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={hostname}", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(hostname);
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>Handshakes until the name is served (or refused), returning the last certificate seen.</summary>
    private static async Task<X509Certificate2?> WaitServedAsync(int port, string hostname, bool served = true)
    {
        for (var attempt = 0; ; attempt++)
        {
            var certificate = await HandshakeAsync(port, hostname);
            // Stops as soon as the outcome matches served, or after 101 attempts, where the
            // assertion below turns the timeout into a failure.
            if ((certificate is not null) == served || attempt == 100)
            {
                Assert.Equal(served, certificate is not null);
                return certificate;
            }

            await Task.Delay(100);
        }
    }

    /// <summary>The certificate the entrance answers the name with, or null when the handshake is refused.</summary>
    internal static async Task<X509Certificate2?> HandshakeAsync(int port, string hostname, SslApplicationProtocol? protocol = null)
    {
        X509Certificate2? served = null;
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        await using var tls = new SslStream(tcp.GetStream(), false, (_, certificate, _, _) =>
        {
            // Reloads the certificate from its raw bytes into one this method owns, so it stays
            // usable after the stream is disposed.
            served = certificate is null ? null : X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            // Accepts any certificate, since the test certificates are self-signed.
            return true;
        });

        try
        {
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = hostname,
                ApplicationProtocols = protocol is { } asked ? [asked] : null,
            });
            // When a protocol was asked for, the entrance must have negotiated exactly that one;
            // with none asked, this compares the negotiated protocol with itself and passes.
            Assert.Equal(protocol ?? tls.NegotiatedApplicationProtocol, tls.NegotiatedApplicationProtocol);
            return served;
        }
        catch (Exception exception) when (exception is IOException or AuthenticationException)
        {
            return null;
        }
    }

    /// <summary>
    /// A gateway with the https entrance <c>public</c> and a table for a hostname of this test's own; disposing it
    /// deletes what the test put into wk-apim.
    /// </summary>
    private sealed class TlsGateway : IAsyncDisposable
    {
        private readonly List<string> _keys = [];
        public required GatewayHost Host { get; init; }
        public required int Port { get; init; }
        public required string Hostname { get; init; }
        public required JsonObject Table { get; init; }

        public static async Task<TlsGateway> StartAsync()
        {
            var port = GatewayHost.FreePort();
            var hostname = $"tls{Guid.NewGuid().ToString("N")[..8]}.shop.test";
            var host = await GatewayHost.StartAsync(
                ["Fenvodor:Apim:Entrances:0:Name=public", $"Fenvodor:Apim:Entrances:0:Url=https://127.0.0.1:{port}"]);
            // The table's uid is derived from the hostname's key, so each gateway's table is
            // distinct.
            var gateway = new TlsGateway { Host = host, Port = port, Hostname = hostname, Table = Hub.Table("tls-" + Key(hostname), hostname, "http://127.0.0.1:9/") };
            await Hub.PutTableAsync(gateway.Table);
            return gateway;
        }

        public Task PutCertificateAsync(string keyHostname, string named, X509Certificate2 certificate)
        {
            // Records the key before the put, so disposal deletes it even if the put fails.
            _keys.Add("servercert." + Key(keyHostname));
            return Hub.PutAsync(_keys[^1], new JsonObject
            {
                ["hostname"] = named,
                ["chain"] = certificate.ExportCertificatePem(),
                ["key"] = certificate.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem(),
            });
        }

        public async ValueTask DisposeAsync()
        {
            // Adds the table's key; Distinct deletes a key put more than once only one time.
            foreach (var key in _keys.Append($"routetable.{Table["gatewayUid"]}").Distinct())
            {
                await Hub.DeleteAsync(key);
            }

            // The hub entries are deleted before the host is disposed.
            await Host.DisposeAsync();
        }
    }
}
