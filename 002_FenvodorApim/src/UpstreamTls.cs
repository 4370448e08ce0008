using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// The TLS an API version's upstream calls are made with: the certificates trusted beside the machine's own roots,
/// and the client certificate presented. Both are PEM text, so two settings are equal when their texts are.
/// </summary>
/// <param name="Trusted">The trusted certificates, or null to trust the machine's roots only.</param>
/// <param name="ClientCertificate">The client certificate's chain and key, or null to present none.</param>
public sealed record UpstreamTls(string? Trusted, string? ClientCertificate)
{
    /// <summary>The setting that carries <see cref="Trusted"/> in a transform or a cluster's metadata.</summary>
    internal const string TrustedKey = "fenvodor-tls-trusted";

    /// <summary>The setting that carries <see cref="ClientCertificate"/> in a transform or a cluster's metadata.</summary>
    internal const string ClientCertificateKey = "fenvodor-tls-client-certificate";

    /// <summary>The settings' SHA-256, which the clients made with them are cached by.</summary>
    public string Fingerprint => SecretHash.Sha256Hex($"{Trusted}\0{ClientCertificate}");

    /// <summary>A new handler with these settings. It has no connect callback, so the upstream guard can set its own.</summary>
    public SocketsHttpHandler TokenHandler()
    {
        var handler = new SocketsHttpHandler();
        Apply(handler);

        return handler;
    }

    /// <summary>Sets the trust and the client certificate on a handler.</summary>
    internal void Apply(SocketsHttpHandler handler)
    {
        if (Trusted is not null)
        {
            var roots = new X509Certificate2Collection();

            try
            {
                roots.ImportFromPem(Trusted);
            }
            catch (CryptographicException)
            {
                // Text that isn't PEM adds no anchor; throwing here would fail every cluster's client.
            }

            // The machine's roots still count; the trusted certificates only add anchors, so a
            // name that doesn't match is refused either way.
            handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, chain, errors) =>
                errors == SslPolicyErrors.None
                || errors == SslPolicyErrors.RemoteCertificateChainErrors && certificate is X509Certificate2 leaf && EndsAt(leaf, chain, roots);
        }

        // A certificate that can't be read is left out, and the upstream judges the call without it.
        if (ClientCertificate is not null && CertificateMaterial.TryLoad(ClientCertificate, ClientCertificate, out var context, out _))
        {
            handler.SslOptions.ClientCertificateContext = context;
        }
    }

    /// <summary>The settings a transform or a cluster's metadata carries, or null when it carries none.</summary>
    public static UpstreamTls? Of(IReadOnlyDictionary<string, string> values)
    {
        var trusted = values.GetValueOrDefault(TrustedKey);
        var client = values.GetValueOrDefault(ClientCertificateKey);

        return trusted is null && client is null ? null : new UpstreamTls(trusted, client);
    }

    /// <summary>
    /// The transform with the version's trusted certificates and client certificate, under keys no YARP transform
    /// claims and <see cref="UpstreamSettings.Problem(UpstreamAuth, string)"/> ignores.
    /// </summary>
    public static IReadOnlyDictionary<string, string> WithTokenTls(IReadOnlyDictionary<string, string> transform,
        UpstreamConnection? connection, string[] trusted)
    {
        var written = new Dictionary<string, string>(transform, StringComparer.Ordinal);
        Write(written, connection, trusted);

        return written;
    }

    /// <summary>Replaces the settings held in <paramref name="values"/>; none is written for what is absent.</summary>
    internal static void Write(Dictionary<string, string> values, UpstreamConnection? connection, string[] trusted)
    {
        values.Remove(TrustedKey);
        values.Remove(ClientCertificateKey);

        if (trusted.Length > 0)
        {
            values[TrustedKey] = string.Join('\n', trusted);
        }

        // An issued certificate the gateway doesn't hold yet has no value, and nothing is presented.
        if (connection?.ClientCertificate?.Value is { Length: > 0 } pem)
        {
            values[ClientCertificateKey] = pem;
        }
    }

    private static bool EndsAt(X509Certificate2 leaf, X509Chain? sent, X509Certificate2Collection roots)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.AddRange(roots);

        if (sent is not null)
        {
            chain.ChainPolicy.ExtraStore.AddRange(sent.ChainPolicy.ExtraStore);
        }

        return chain.Build(leaf);
    }
}
