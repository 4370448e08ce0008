namespace Fenvodor.Contracts.Wire;

/// <summary>How a gateway connects to an API version's upstream.</summary>
public sealed record UpstreamConnection
{
    /// <summary>Whether the connection trusts the environment's certificates besides the platform's authority.</summary>
    public bool TrustEnvironmentCertificates { get; init; }

    /// <summary>The client certificate shown to the upstream; null shows none.</summary>
    public ClientCertificateSource? ClientCertificate { get; init; }
}
