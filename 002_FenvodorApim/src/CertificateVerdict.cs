namespace Fenvodor.Apim;

/// <summary>
/// What a client certificate amounts to under each of a gateway's authorities, and the names it is
/// taken to stand under.
///
/// <para>
/// The certificate is judged once under every authority, and each question about a subset of them
/// is answered from that single judgement.
/// </para>
/// </summary>
public sealed class CertificateVerdict
{
    private readonly (string Authority, string? Refusal)[] _authorities;
    private readonly CertificateName[] _names;

    /// <param name="authorities">
    /// Each authority in order, with its refusal: <see langword="null"/> where the certificate is
    /// trusted under it.
    /// </param>
    /// <param name="names">The names the certificate is taken to stand under.</param>
    internal CertificateVerdict((string Authority, string? Refusal)[] authorities, CertificateName[] names)
    {
        _authorities = authorities;
        _names = names;
    }

    /// <summary>
    /// Why the certificate is refused under the authorities named, or under every authority when
    /// none are named: <c>certificate_untrusted</c>, <c>certificate_expired</c> or
    /// <c>certificate_revoked</c>, or nothing where the certificate is trusted under one of them.
    /// </summary>
    public string? RefusalUnder(IReadOnlyCollection<string>? authorities)
    {
        string? refusal = null;

        foreach (var (authority, outcome) in _authorities)
        {
            // Null means every authority. An empty collection matches none and ends in untrusted.
            // Names absent from the verdict are ignored.
            if (authorities is not null && !authorities.Contains(authority))
            {
                continue;
            }

            if (outcome is null)
            {
                // Trust under any one of the authorities considered is enough.
                return null;
            }

            // The highest-ranked refusal wins. On a tie, the first one seen is kept.
            refusal = Rank(outcome) > Rank(refusal) ? outcome : refusal;
        }

        // Reached when no authority was considered at all.
        return refusal ?? "certificate_untrusted";
    }

    /// <summary>Whether the certificate is trusted under <paramref name="authority"/> and carries <paramref name="name"/>.</summary>
    public bool Admits(string authority, string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Authority names compare ordinally here, while RefusalUnder uses whatever comparison the
        // given collection applies.
        return _authorities.Any(judged => string.Equals(judged.Authority, authority, StringComparison.Ordinal) && judged.Refusal is null)
               && _names.Any(carried => carried.Matches(name));
    }

    /// <summary>
    /// Ranks refusals so the most specific one is reported: revoked over expired over untrusted.
    /// </summary>
    private static int Rank(string? outcome)
    {
        // Any refusal not named here ranks as untrusted.
        return outcome switch
        {
            "certificate_revoked" => 3,
            "certificate_expired" => 2,
            null => 0,
            _ => 1
        };
    }
}
