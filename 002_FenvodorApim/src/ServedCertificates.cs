using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// The certificates this gateway serves, pushed by its platform controller rather than read
/// from storage by the gateway.
/// </summary>
public sealed class ServedCertificates
{
    /// <summary>
    /// Hostnames compare case-insensitively, so a certificate is found whatever case the client's
    /// SNI uses.
    /// </summary>
    readonly ConcurrentDictionary<string, SslStreamCertificateContext> _byHostname = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, string> _fingerprints = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Completes at most once, and later MarkRead calls do nothing. Awaiters resume off the
    /// caller's thread rather than inline inside MarkRead or Set.
    /// </summary>
    readonly TaskCompletionSource _read = new(TaskCreationOptions.RunContinuationsAsynchronously);
    ILogger<ServedCertificates> ml;

    public ServedCertificates(ILogger<ServedCertificates> logger)
    {
        ml = logger;
    }

    /// <summary>
    /// A served certificate changed, so the TLS options built from the served certificates have
    /// to be recreated.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Completes once a platform has told the gateway what to serve.
    /// </summary>
    public Task Read => _read.Task;

    /// <summary>The hostnames a certificate is being served for, exact names and wildcards alike.</summary>
    public ICollection<string> Hostnames => _byHostname.Keys;

    /// <summary>The fingerprint each hostname's certificate is being served at.</summary>
    public IReadOnlyDictionary<string, string> Fingerprints => _fingerprints;

    /// <summary>
    /// Serves a hostname the certificate the platform holds for it, replacing any the gateway
    /// held before.
    ///
    /// <para>A material which cannot be read is refused and the certificate it replaces keeps
    /// being served.</para>
    /// </summary>
    public void Set(ServedCertificate certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        if (CertificateMaterial.TryLoad(certificate.Chain, certificate.Key, out var context, out var error))
        {
            // Lowercase hex of the SHA-256 of the leaf's DER bytes, 64 characters.
            var fingerprint = Convert.ToHexStringLower(
                System.Security.Cryptography.SHA256.HashData(context.TargetCertificate.RawData));

            // The same certificate handed over again changes nothing to present.
            var changed = !_fingerprints.TryGetValue(certificate.Hostname, out var earlier) || earlier != fingerprint;

            _byHostname[certificate.Hostname] = context;
            _fingerprints[certificate.Hostname] = fingerprint;
            _read.TrySetResult();

            // Logged on every accepted push, even when the fingerprint is unchanged.
            ml.LogInformation("The gateway serves the certificate {Thumbprint}, valid until {NotAfter:u}, for {Hostname}.",
                context.TargetCertificate.Thumbprint, context.TargetCertificate.NotAfter.ToUniversalTime(), certificate.Hostname);

            if (changed)
            {
                Changed?.Invoke();
            }
        }
        else
        {
            ml.LogWarning("The certificate for {Hostname} could not be read, so the gateway keeps serving the one it held: {Error}",
                certificate.Hostname, error);
        }
    }

    /// <summary>
    /// Stops serving a hostname: the platform removed its certificate.
    /// </summary>
    public void Remove(string hostname)
    {
        // Changed fires only if a fingerprint was held, so removing an unknown hostname is silent.
        var held = _fingerprints.TryRemove(hostname, out _);

        if (_byHostname.TryRemove(hostname, out _))
        {
            ml.LogInformation("The gateway stops serving a certificate for {Hostname}, whose certificate the platform removed.", hostname);
        }

        if (held)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Marks the gateway told what to serve even when the platform served no certificate at all.</summary>
    public void MarkRead() => _read.TrySetResult();

    /// <summary>
    /// The gateway's certificate for a hostname: the exact name, then its wildcard, or <c>null</c>.
    /// </summary>
    public SslStreamCertificateContext? Find(string serverName)
    {
        ArgumentNullException.ThrowIfNull(serverName);

        if (_byHostname.TryGetValue(serverName, out var context))
        {
            return context;
        }

        var wildcard = HostnameMatch.Wildcard(serverName);

        return wildcard != null && _byHostname.TryGetValue(wildcard, out var wild) ? wild : null;
    }
}

/// <summary>
/// A certificate and key as wire strings, read into the material a TLS listener associates.
/// </summary>
static class CertificateMaterial
{
    /// <summary>
    /// Reads a PEM chain and key into a certificate context; on Windows the certificate is
    /// re-imported through PKCS#12 so its key is usable by a listener.
    /// </summary>
    public static bool TryLoad(string chainPem, string keyPem, [NotNullWhen(true)] out SslStreamCertificateContext? context, out string? error)
    {
        context = null;
        error = null;

        try
        {
            var certificate = X509Certificate2.CreateFromPem(chainPem.AsSpan(), keyPem.AsSpan());

            if (OperatingSystem.IsWindows())
            {
                // The first certificate is disposed once its PFX export has been reloaded.
                using var original = certificate;

                certificate = X509CertificateLoader.LoadPkcs12(
                    original.Export(X509ContentType.Pfx), password: null, keyStorageFlags: X509KeyStorageFlags.DefaultKeySet);
            }

            var collection = new X509Certificate2Collection();
            // The chain PEM may hold the leaf alongside the intermediates. The leaf is dropped by
            // thumbprint so it isn't sent twice.
            collection.ImportFromPem(chainPem.AsSpan());

            var chain = new X509Certificate2Collection();

            foreach (var candidate in collection)
            {
                if (candidate.Thumbprint != certificate.Thumbprint)
                {
                    chain.Add(candidate);
                }
            }

            // offline: true builds the chain from what was given, without fetching intermediates
            // over the network.
            context = SslStreamCertificateContext.Create(certificate, chain, offline: true);

            return true;
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            error = exception.Message;

            return false;
        }
    }
}
