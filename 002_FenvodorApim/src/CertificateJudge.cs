using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Fenvodor.Contracts;

namespace Fenvodor.Apim;

/// <summary>
/// <para>
/// The verdict on a client certificate, kept for reuse.
/// </para>
/// <para>
/// A kept verdict is reused for the same certificate, the same intermediates and the same set of
/// authorities until no date it rests on can have been crossed. Every publish of the route tables
/// drops what is kept.
/// </para>
/// </summary>
public sealed class CertificateJudge
{
    /// <summary>
    /// How long a verdict is kept for, where no date of what was judged ends it sooner.
    /// </summary>
    public static readonly TimeSpan KeptFor = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How many verdicts are kept before all of them are dropped.
    /// </summary>
    public const int Capacity = 4096;

    /// <summary>
    /// The client authentication extended key usage. A chain lacking it fails with a usage status
    /// and is reported untrusted.
    /// </summary>
    private static readonly Oid s_clientAuthentication = new("1.3.6.1.5.5.7.3.2");

    /// <summary>
    /// Anchors are parsed once per authority instance, compared by reference.
    /// </summary>
    private static readonly ConditionalWeakTable<ClientCertificateAuthority, X509Certificate2Collection> s_anchors = new();

    private readonly TimeProvider _time;
    /// <summary>
    /// The authorities array is compared by reference, so an equal set in a different array starts
    /// a fresh verdict.
    /// </summary>
    private readonly ConcurrentDictionary<(string Fingerprint, string SentWith, ClientCertificateAuthority[] Authorities), Kept> _kept = new();

    public CertificateJudge(ServedRouteTables tables, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(tables);

        _time = time;
        tables.Published += Clear;
    }

    /// <summary>
    /// The verdict on <paramref name="certificate"/>, under each of the authorities given.
    ///
    /// Revocation is never checked online and nothing is downloaded; only the authority's own list of
    /// revoked fingerprints counts.
    /// </summary>
    public CertificateVerdict Judge(X509Certificate2 certificate, X509Certificate2Collection? intermediates, ClientCertificateAuthority[] authorities)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentNullException.ThrowIfNull(authorities);

        var now = _time.GetUtcNow();
        // This SHA-256 hex fingerprint is both part of the key and what the revoked list is
        // matched against.
        var fingerprint = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
        var key = (fingerprint, SentWith(intermediates), authorities);

        // The comparison is strict, so at Until itself the certificate is judged again.
        if (_kept.TryGetValue(key, out var kept) && now < kept.Until)
        {
            return kept.Verdict;
        }

        var until = now + KeptFor;
        // For example, judged at 12:00 with NotAfter at 12:04, the verdict is kept until 12:04
        // instead of 12:10.
        Narrow(certificate, now, ref until);

        var outcomes = new (string Authority, string? Refusal)[authorities.Length];
        for (var index = 0; index < authorities.Length; index++)
        {
            // Each authority's chain can narrow until further, so the shared verdict ends at the
            // earliest date any of them rests on.
            outcomes[index] = (authorities[index].Name, RefusalBy(authorities[index], certificate, fingerprint, intermediates, now, ref until));
        }

        var verdict = new CertificateVerdict(outcomes, CertificateNames.Of(certificate));

        // When full, every kept verdict is dropped at once rather than evicting one. A stream of
        // distinct certificates empties it every 4096 entries.
        if (_kept.Count >= Capacity)
        {
            _kept.Clear();
        }

        _kept[key] = new Kept(verdict, until);

        return verdict;
    }

    public void Clear()
    {
        _kept.Clear();
    }

    /// <summary>
    /// What was sent with the certificate, by the fingerprint of each part of it, or
    /// <see langword="null"/> when nothing was. The same certificate sent with different
    /// intermediates is judged apart, because whether the chain reaches an anchor depends on them.
    /// </summary>
    private static string? SentWith(X509Certificate2Collection? intermediates)
    {
        // An empty collection and none at all give the same key.
        return intermediates is not { Count: > 0 }
            ? null
            : string.Join(',', intermediates.Select(sent => Convert.ToHexStringLower(SHA256.HashData(sent.RawData))));
    }

    /// <summary>
    /// Moves <paramref name="until"/> back to the certificate's start or end of validity, whichever
    /// falls after <paramref name="now"/> and before it.
    /// </summary>
    private static void Narrow(X509Certificate2 certificate, DateTimeOffset now, ref DateTimeOffset until)
    {
        ReadOnlySpan<DateTime> dates = [certificate.NotBefore, certificate.NotAfter];

        for (var index = 0; index < dates.Length; index++)
        {
            // NotBefore and NotAfter are in local time, so they are converted before being
            // compared with UTC moments.
            var date = new DateTimeOffset(dates[index].ToUniversalTime());

            // Only dates still ahead can end the verdict. Dates already passed change nothing.
            if (now < date && date < until)
            {
                until = date;
            }
        }
    }

    /// <summary>
    /// Why <paramref name="certificate"/> is refused under <paramref name="authority"/>:
    /// <c>certificate_revoked</c>, <c>certificate_expired</c> or <c>certificate_untrusted</c>, or nothing
    /// where it is trusted.
    /// </summary>
    private static string? RefusalBy(ClientCertificateAuthority authority, X509Certificate2 certificate, string fingerprint, X509Certificate2Collection? intermediates, DateTimeOffset now, ref DateTimeOffset until)
    {
        var anchors = s_anchors.GetValue(authority, Parse);

        using var chain = new X509Chain();
        var policy = chain.ChainPolicy;
        // Only the authority's anchors are trusted as roots, never the machine's store.
        policy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        policy.CustomTrustStore.AddRange(anchors);

        // The anchors also go into the extra store, so the chain can be built through them.
        policy.ExtraStore.AddRange(anchors);

        if (intermediates is not null)
        {
            policy.ExtraStore.AddRange(intermediates);
        }

        policy.DisableCertificateDownloads = true;
        policy.RevocationMode = X509RevocationMode.NoCheck;
        policy.ApplicationPolicy.Add(s_clientAuthentication);

        // Judged at the moment the verdict is taken.
        policy.VerificationTime = now.UtcDateTime;

        // The result of Build is not used. The decision rests on the element statuses up to a
        // listed anchor.
        chain.Build(certificate);
        var elements = chain.ChainElements;

        // The first element past the certificate itself that is one of the listed anchors.
        var depth = -1;

        // Index 1 is the first candidate, so a certificate that is itself an anchor does not
        // anchor its own chain.
        for (var index = 1; index < elements.Count && depth < 0; index++)
        {
            if (anchors.Any(listed => listed.RawDataMemory.Span.SequenceEqual(elements[index].Certificate.RawDataMemory.Span)))
            {
                depth = index;
            }
        }

        if (depth < 0)
        {
            return "certificate_untrusted";
        }

        var statuses = X509ChainStatusFlags.NoError;

        // Statuses of elements beyond the anchor are ignored.
        for (var index = 0; index <= depth; index++)
        {
            foreach (var status in elements[index].ChainElementStatus)
            {
                statuses |= status.Status;
            }

            // The verdict is kept no longer than the dates of every certificate up to the anchor allow.
            Narrow(elements[index].Certificate, now, ref until);
        }

        // A chain that stops at a listed anchor is not held against the certificate: neither a partial
        // chain nor an untrusted root counts. Everything else the chain reports is still taken.
        statuses &= ~(X509ChainStatusFlags.PartialChain | X509ChainStatusFlags.UntrustedRoot);

        // Any fault other than time validity counts as untrusted. That check comes first, so a
        // revoked certificate with a broken chain reports untrusted.
        if ((statuses & ~X509ChainStatusFlags.NotTimeValid) != 0)
        {
            return "certificate_untrusted";
        }

        // Revocation is checked before expiry, so an expired, revoked certificate reports revoked.
        if ((authority.Revoked ?? []).Contains(fingerprint, StringComparer.OrdinalIgnoreCase))
        {
            return "certificate_revoked";
        }

        // What remains is only NotTimeValid, raised by any element up to and including the anchor.
        return statuses == X509ChainStatusFlags.NoError ? null : "certificate_expired";
    }

    /// <summary>
    /// The certificates an authority names as anchors, any of which may have signed a presented
    /// chain. Entries that are not certificates are left out.
    /// </summary>
    private static X509Certificate2Collection Parse(ClientCertificateAuthority authority)
    {
        var anchors = new X509Certificate2Collection();

        foreach (var pem in authority.Certificates ?? [])
        {
            try
            {
                // A PEM entry that cannot be read is skipped. An authority left with no anchors
                // refuses every certificate as untrusted.
                anchors.Add(X509Certificate2.CreateFromPem(pem.AsSpan()));
            }
            catch (CryptographicException)
            {
            }
        }

        return anchors;
    }

    /// <param name="Verdict">The verdict that is reused while the moment is before <paramref name="Until"/>.</param>
    /// <param name="Until">The moment after which the verdict is judged again.</param>
    private sealed record Kept(CertificateVerdict Verdict, DateTimeOffset Until);
}
