namespace Fenvodor.Contracts.Wire;

/// <summary>
/// A client certificate shown to an upstream: its PEM chain and key, or one the platform issues under
/// <see cref="Name"/>, which a site requests for itself.
/// </summary>
public sealed record ClientCertificateSource
{
    /// <summary>Whether the platform issues the certificate.</summary>
    public bool Issued { get; init; }

    /// <summary>The chain and key as PEM; null while an issued certificate is not held.</summary>
    public string? Value { get; init; }

    /// <summary>The subject an issued certificate is requested for.</summary>
    public string? Name { get; init; }

    /// <summary>A certificate held as its PEM chain and key.</summary>
    public static ClientCertificateSource FromValue(string pem) => new() { Issued = false, Value = pem };
}
