using Fenvodor.Acme;

namespace Fenvodor.Apim;

/// <summary>A <see cref="TokenGrant"/> whose credential is an assertion that
/// <paramref name="Signer"/> mints each time the form is asked for, so every
/// token request carries a fresh one.</summary>
/// <remarks>Without <paramref name="ClientAssertion"/> the grant is a JWT bearer
/// grant, where the assertion is the grant; with it, the assertion authenticates
/// the client in a client credentials grant.</remarks>
/// <param name="Endpoint">The token endpoint.</param>
/// <param name="Leading">The form's fixed fields ahead of the assertion.</param>
/// <param name="AssertionField">The form field that carries the assertion.</param>
/// <param name="Trailing">The form's fixed fields after the assertion, or empty.</param>
/// <param name="Signer">Mints the assertions.</param>
/// <param name="ClientAssertion">Whether the assertion authenticates the client.</param>
public sealed record AssertionGrant(
    System.Uri Endpoint, string Leading, string AssertionField, string Trailing, AssertionSigner Signer, bool ClientAssertion) : TokenGrant(Endpoint, null)
{
    /// <inheritdoc/>
    public override string Name => ClientAssertion ? "client credentials" : "JWT bearer";

    /// <inheritdoc/>
    public override string Credential => ClientAssertion ? "signed client assertion" : "signed assertion";

    /// <inheritdoc/>
    public override string Advice => ClientAssertion
        ? "Check the API version's client id and signing key, and that the token endpoint has the key's public half for that client."
        : "Check the API version's issuer and signing key, and that the token endpoint has the key's public half for that issuer.";

    /// <summary>The form that carries an assertion minted at
    /// <paramref name="now"/>: the fixed fields, then the assertion, then any
    /// trailing fields.</summary>
    /// <param name="now">The minting time.</param>
    public override string FormAt(System.DateTimeOffset now) =>
        Trailing.Length == 0
            ? Leading + '&' + Encode([new(AssertionField, Signer.Sign(now))])
            : $"{Leading}&{Encode([new(AssertionField, Signer.Sign(now))])}&{Trailing}";
}
