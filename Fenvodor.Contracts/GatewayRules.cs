namespace Fenvodor.Contracts;

/// <summary>
/// The rules an API version adds to its gateway's: the caller networks it admits, its caller limit and the
/// client certificate it asks for.
/// </summary>
public sealed record GatewayRules
{
    /// <summary>The caller networks the version admits; null adds no rule.</summary>
    public string[]? Networks { get; init; }

    /// <summary>The limit per caller address; null is none.</summary>
    public RateLimit? CallerLimit { get; init; }

    /// <summary>The client certificate the version asks for; null asks none.</summary>
    public GatewayClientCertificateRule? ClientCertificate { get; init; }
}

/// <summary>
/// A version's client-certificate rule: the mode (<c>none</c>, <c>optional</c>, <c>required</c>) and the
/// names of the gateway's authorities it narrows to, null meaning all of them.
/// </summary>
public sealed record GatewayClientCertificateRule
{
    /// <summary>The mode; null or <c>none</c> asks nothing.</summary>
    public string? Mode { get; init; }

    /// <summary>The names of the authorities accepted; null accepts all the gateway's.</summary>
    public string[]? Authorities { get; init; }
}
