namespace Fenvodor.Contracts.Wire;

/// <summary>
/// An ACME authority a site orders from itself: its name, its directory URL, and the PEM certificates its
/// chains and HTTPS certificate must build to (its HTTPS issuer and its issuing root); empty trusts the system.
/// </summary>
public sealed record SiteAuthority(string Name, string Directory, string[] Trust)
{
    /// <summary>The certificates trusted; never null.</summary>
    public string[] Trust { get; init; } = Trust ?? [];
}
