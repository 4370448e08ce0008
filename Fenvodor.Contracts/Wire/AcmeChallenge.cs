namespace Fenvodor.Contracts.Wire;

/// <summary>Who holds a challenge and since when.</summary>
public sealed record CertificateClaim(string Holder, DateTimeOffset At);

/// <summary>
/// A pending tls-alpn-01 challenge of <paramref name="Hostname"/>: the PEM certificate and key answering it,
/// the ACME token, and the claim on it.
/// </summary>
public sealed record AcmeChallenge(string Hostname, string Certificate, string Key, string Token, CertificateClaim Claim);
