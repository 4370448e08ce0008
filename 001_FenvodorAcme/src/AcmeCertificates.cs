using System;
using System.Buffers.Text;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Fenvodor.Acme;

/// <summary>
/// The certificates, signing requests and certificate identifiers the ACME exchange needs:
/// the self-signed certificate RFC 8737 answers a TLS-ALPN-01 challenge with, the signing
/// request an order is finalized with, and the ARI identifier of an issued certificate.
/// </summary>
public static class AcmeCertificates
{
    /// <summary>
    /// RFC 8737 §3 requires this extension to be critical, so a verifier that does not recognise it
    /// rejects the certificate instead of ignoring the proof.
    /// </summary>
    public const string AcmeIdentifierOid = "1.3.6.1.5.5.7.1.31";

    private const string AuthorityKeyIdentifierOid = "2.5.29.35";

    /// <summary>
    /// One self-signed certificate and the key that made it, answering a TLS-ALPN-01 handshake:
    /// the name in both the subject and the only subject alternative name, the proof in the
    /// critical extension RFC 8737 §3 reserves for it. The key is fresh, and the certificate
    /// is valid from an hour before <paramref name="now"/> until seven days after it.
    /// </summary>
    public static (string Certificate, string Key) TlsAlpnChallenge(string hostname, string keyAuthorization, DateTimeOffset now)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var subject = SubjectOf(hostname);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);

        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(hostname);
        request.CertificateExtensions.Add(names.Build(critical: false));

        // Critical, as RFC 8737 requires; the extension value is the DER octet string built by
        // IdentifierValue, not the raw digest.
        request.CertificateExtensions.Add(
            new X509Extension(AcmeIdentifierOid, IdentifierValue(keyAuthorization), critical: true));

        // Backdating by an hour keeps the certificate already valid to a verifier whose clock lags
        // by up to that much.
        using var certificate = request.CreateSelfSigned(now - TimeSpan.FromHours(1), now + TimeSpan.FromDays(7));

        // Both exports happen before the using declarations dispose the key and certificate, so
        // only the PEM text leaves the method.
        return (certificate.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// The value of the identifier extension: the SHA-256 digest of the key authorization,
    /// DER-encoded as an octet string.
    /// </summary>
    public static byte[] IdentifierValue(string keyAuthorization)
    {
        var encoded = new AsnWriter(AsnEncodingRules.DER);
        // The 32-byte digest gains a two-byte header (tag 0x04, length 0x20), giving 34 bytes in
        // all.
        encoded.WriteOctetString(SHA256.HashData(Encoding.UTF8.GetBytes(keyAuthorization)));

        return encoded.Encode();
    }

    /// <summary>
    /// The certificate signing request and the key that signs it, generated fresh for this
    /// request and handed back as PEM alongside it.
    /// </summary>
    public static (byte[] Request, string Key) Request(string hostname)
    {
        // A key generated here is never the account key, so the issued certificate does not carry
        // the account's public key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        return (RequestFor(key, hostname), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// The signing request for the name, signed by the given key.
    /// </summary>
    public static byte[] RequestFor(ECDsa key, string hostname)
    {
        // A common name is limited to 64 characters; a longer name leaves the subject empty
        // and is carried by the subject alternative name alone.
        var subject = SubjectOf(hostname);

        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);

        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(hostname);
        request.CertificateExtensions.Add(names.Build(critical: false));

        return request.CreateSigningRequest();
    }

    /// <summary>
    /// The ARI certificate identifier (RFC 9773 §4.1): the base64url of the authority key
    /// identifier the certificate carries plus the base64url of its serial number octets,
    /// joined by a period. Null when the certificate carries no authority key identifier.
    /// </summary>
    public static string? CertificateId(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        var authority = certificate.Extensions.Cast<X509Extension>()
            .FirstOrDefault(extension => extension.Oid?.Value == AuthorityKeyIdentifierOid);

        // KeyIdentifier is null when the extension names only the issuer and serial; that case
        // also yields null below.
        ReadOnlyMemory<byte>? keyIdentifier = authority is null
            ? null
            : new X509AuthorityKeyIdentifierExtension(authority.RawData, authority.Critical).KeyIdentifier;

        if (keyIdentifier is not { } key)
        {
            return null;
        }

        // Unpadded base64url on both halves: a 20-byte key identifier gives 27 characters before
        // the period.
        return $"{Base64Url.EncodeToString(key.Span)}.{Base64Url.EncodeToString(certificate.SerialNumberBytes.Span)}";
    }

    /// <summary>
    /// 64 is the X.520 upper bound on a common name; a longer name gives an empty subject.
    /// </summary>
    private static X500DistinguishedName SubjectOf(string hostname) =>
        new(hostname.Length <= 64 ? $"CN={hostname}" : string.Empty);
}
