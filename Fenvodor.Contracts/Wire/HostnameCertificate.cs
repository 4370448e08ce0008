namespace Fenvodor.Contracts.Wire;

/// <summary>The certificate of one of a gateway's hostnames.</summary>
public sealed record HostnameCertificate
{
    /// <summary>The hostname, possibly a wildcard.</summary>
    public string Hostname { get; init; } = "";

    /// <summary>The fingerprint of the certificate the platform holds; null when it holds none and a site orders its own.</summary>
    public string? Fingerprint { get; init; }

    /// <summary>When the platform last asked for a renewal.</summary>
    public DateTimeOffset? RenewalAskedAt { get; init; }

    /// <summary>Whether TLS on this hostname asks callers for a client certificate.</summary>
    public bool AsksClientCertificate { get; init; }
}
