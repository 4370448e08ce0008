using System.Collections.Concurrent;
using System.Net.Security;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// The TLS-ALPN-01 challenges pending for this gateway's hostnames: the certificate an authority's check is
/// answered with on <c>acme-tls/1</c>, while the order waits for it.
/// </summary>
public sealed class AcmeChallenges
{
    /// <summary>Hostnames compare ignoring case, as a client's SNI may use any.</summary>
    private readonly ConcurrentDictionary<string, SslStreamCertificateContext> _pending = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Answers the hostname's checks with the challenge's certificate, in place of any pending before.</summary>
    /// <exception cref="InvalidOperationException">The challenge's certificate or key can't be read.</exception>
    public void Set(string hostname, AcmeChallenge challenge)
    {
        ArgumentNullException.ThrowIfNull(hostname);
        ArgumentNullException.ThrowIfNull(challenge);

        if (!CertificateMaterial.TryLoad(challenge.Certificate, challenge.Key, out var context, out var error))
        {
            throw new InvalidOperationException($"The gateway could not read the challenge certificate of {hostname}: {error}");
        }

        _pending[hostname] = context;
    }

    /// <summary>Stops answering the hostname's checks.</summary>
    public void Remove(string hostname) => _pending.TryRemove(hostname, out _);

    /// <summary>The certificate a check of the hostname is answered with, or null when none is pending.</summary>
    public ValueTask<SslStreamCertificateContext?> FindAsync(string hostname, CancellationToken cancellationToken)
        => ValueTask.FromResult(_pending.GetValueOrDefault(hostname));
}
