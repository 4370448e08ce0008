namespace Fenvodor.Contracts.Wire;

/// <summary>The issuer and audience an oidc subscription's tokens must carry; both are needed.</summary>
public sealed record OidcCredential
{
    /// <summary>The token issuer.</summary>
    public string? Issuer { get; init; }

    /// <summary>The audience the token is for.</summary>
    public string? Audience { get; init; }
}
