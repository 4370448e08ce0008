using System;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Logging;

namespace Fenvodor.Apim;

/// <summary>
/// Builds, one connection at a time, the TLS settings a gateway serves it with.
/// </summary>
/// <remarks>
/// <para>
/// Kestrel hands the connection over once the client's hello has been read, and this answers before the
/// handshake goes on; a name the gateway holds no certificate for, or serves on another entrance, is refused
/// at the handshake. Nothing is decided in advance: each connection reads the route tables and the
/// certificates as they are at its own handshake.
/// </para>
/// <para>
/// A connection offering the acme-tls ALPN protocol is answered from the pending challenge for its name.
/// Any other is answered with the platform's certificate for a name whose gateway listens on the entrance.
/// A gateway that asks for the clients' certificates keeps a presented chain's intermediates on the
/// connection instead of rejecting it; the gateway's judge reads them later.
/// </para>
/// </remarks>
public sealed class GatewayTls
{
    /// <summary>
    /// How long the client has to finish their side of the handshake.
    /// </summary>
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The cipher suites offered on Linux, AEAD only: the TLS 1.3 suites, then the ECDHE suites with AES-GCM
    /// and ChaCha20, ECDSA ahead of RSA. Elsewhere the platform's own policy applies.
    /// </summary>
    private static readonly CipherSuitesPolicy? s_suites =
        OperatingSystem.IsLinux() ? new CipherSuitesPolicy([
            TlsCipherSuite.TLS_AES_256_GCM_SHA384,
            TlsCipherSuite.TLS_CHACHA20_POLY1305_SHA256,
            TlsCipherSuite.TLS_AES_128_GCM_SHA256,
            TlsCipherSuite.TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384,
            TlsCipherSuite.TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256,
            TlsCipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256,
            TlsCipherSuite.TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384,
            TlsCipherSuite.TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256,
            TlsCipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256]) : null;

    /// <summary>
    /// Named explicitly so a change of the runtime's default cannot enable TLS 1.0 or 1.1.
    /// </summary>
    private const SslProtocols Protocols = SslProtocols.Tls12 | SslProtocols.Tls13;

    /// <summary>What an instance serves and names into handshakes.</summary>
    private readonly ServedRouteTables _tables;

    /// <summary>Certificate links this instance has been replayed.</summary>
    private readonly ServedCertificates _certificates;

    /// <summary>Challenges this instance's own challenge listener holds.</summary>
    private readonly AcmeChallenges _challenges;

    /// <summary>Is where a refused handshake is explained, without the answer it returned leaking.</summary>
    private readonly ILogger<GatewayTls> _log;

    /// <summary>Wires the reads a handshake consults.</summary>
    public GatewayTls(ServedRouteTables tables, ServedCertificates certificates, AcmeChallenges challenges,
        ILogger<GatewayTls> logger)
    {
        _tables = tables;
        _certificates = certificates;
        _challenges = challenges;
        _log = logger;
    }

    /// <summary>The handshake's settings: the hook that builds each connection's options, and the timeout.</summary>
    public TlsHandshakeCallbackOptions Options() => new()
    {
        OnConnection = OnConnectionAsync,
        HandshakeTimeout = HandshakeTimeout,
    };

    /// <summary>
    /// Builds one connection's settings from what Kestrel read of its hello.
    /// </summary>
    private async ValueTask<SslServerAuthenticationOptions> OnConnectionAsync(TlsHandshakeCallbackContext context)
    {
        // The entrance's step wrote this connection's Hello; a connection that
        // reaches the TLS stage without it came through nothing of the accept path.
        var connection = context.Connection.Features.Get<EntranceConnectionFeature>()
            ?? throw new AuthenticationException("The connection did not pass the entrance's first step.");
        var name = connection.ServerName;

        // No name, nothing to answer: treat the connection as not served.
        if (string.IsNullOrEmpty(name))
        {
            throw Refuse(connection, "(none)", "it names no server");
        }

        // A challenge traveling under the ALPN protocol is answered only from a challenge pending
        // for the name; nothing else is answered but the protocol it asked for.
        if (connection.Protocols.Contains(EntranceConnection.AcmeTls.ToString(), StringComparer.Ordinal))
        {
            // A challenge connection is answered only from a pending challenge, and when none is
            // pending it is refused rather than falling through to the name's served certificate.
            var token = await _challenges.FindAsync(name, context.CancellationToken)
                        ?? throw Refuse(connection, name, "no challenge is pending for it");

            // Only the acme-tls protocol is offered for ALPN, and no client certificate is asked
            // on this path.
            return new SslServerAuthenticationOptions
            {
                ServerCertificateContext = token,
                ApplicationProtocols = [EntranceConnection.AcmeTls],
                EnabledSslProtocols = Protocols,
                CipherSuitesPolicy = s_suites,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            };
        }

        // The checks run in this order: gateway, then entrance, then certificate. A name no
        // gateway holds is refused even when a certificate exists for it.
        var answered = _tables.GatewayOf(name) ?? throw Refuse(connection, name, "no gateway this instance serves holds it");
        // A gateway found for the name is still refused on an entrance it does not listen on,
        // before its certificate is looked up.
        if (!_tables.AnswersOn(answered, connection.Entrance))
        {
            throw Refuse(connection, name, $"its gateway does not listen on entrance '{connection.Entrance}'");
        }

        // GatewayUid below is written only after all three checks pass, so a refused connection
        // never carries a gateway.
        var certificate = _certificates.Find(name)
                          ?? throw Refuse(connection, name, "the platform holds no certificate for it");

        // The name this handshake is answered for is the connection's record of who it served.
        connection.GatewayUid = answered;

        // A gateway that asks for the client's certificate lets the connection's own judge decide whether
        // it counts, rather than failing the handshake: the chain a certificate came with stays on the
        // connection for the judge to read.
        var asks = _tables.AsksClientCertificate(answered, name);

        // The protocol and suite settings are the same as on the challenge path; only the
        // certificate and the client-certificate rules differ.
        return new SslServerAuthenticationOptions
        {
            ServerCertificateContext = certificate,
            EnabledSslProtocols = Protocols,
            CipherSuitesPolicy = s_suites,

            // A gateway never checks a client certificate's chain against the machine's own roots; that is
            // the judge's decision to make against the chain this hook kept on the connection.
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,

            ClientCertificateRequired = asks,
            RemoteCertificateValidationCallback = asks ? (_, _, chain, _) => Keep(connection, chain) : null,
        };
    }

    /// <summary>
    /// Records the presented chain's intermediates on the connection and accepts it at the handshake,
    /// so the judge can read what the client sent.
    /// </summary>
    private static bool Keep(EntranceConnectionFeature connection, X509Chain? chain)
    {
        // The intermediates travel as copies: the chain and its certificates belong to the handshake,
        // and the judge reads this connection's copies after it completed.
        var intermediates = chain?.ChainPolicy.ExtraStore;
        // With no chain or no extra certificates nothing is recorded, and ClientIntermediates
        // keeps whatever it already held.
        if (intermediates is { Count: > 0 })
        {
            var copies = new X509Certificate2Collection();
            foreach (var intermediate in intermediates)
            {
                // Loading from the raw bytes makes a separate object, so disposing the handshake's
                // chain leaves these copies usable.
                copies.Add(X509CertificateLoader.LoadCertificate(intermediate.RawData));
            }

            connection.ClientIntermediates = copies;
        }

        // This always returns true, so the handshake never fails over the client certificate,
        // whatever errors the policy reported, even when the client sent none.
        return true;
    }

    /// <summary>
    /// Explains a refused handshake and builds the exception that ends it. The refusal carries
    /// the reason only to the instance's own log.
    /// </summary>
    private AuthenticationException Refuse(EntranceConnectionFeature connection, string name, string reason)
    {
        _log.LogDebug("A TLS handshake for {ServerName} on entrance '{Entrance}' was refused: {Reason}.",
            name, connection.Entrance, reason);

        return new AuthenticationException($"The handshake for '{name}' is refused: {reason}.");
    }
}
