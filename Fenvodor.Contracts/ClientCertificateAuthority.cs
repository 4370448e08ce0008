namespace Fenvodor.Contracts;

/// <summary>
/// An authority whose client certificates a gateway accepts: its PEM anchors and the SHA-256 fingerprints
/// (hex, any case) of the certificates it revoked.
/// </summary>
public sealed record ClientCertificateAuthority
{
    /// <summary>The name versions and subscriptions refer to the authority by.</summary>
    public string Name { get; init; } = "";

    /// <summary>The PEM certificates a caller's chain must end at.</summary>
    public string[]? Certificates { get; init; }

    /// <summary>The SHA-256 fingerprints of revoked certificates, compared ignoring case.</summary>
    public string[]? Revoked { get; init; }
}
