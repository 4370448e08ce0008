using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Fenvodor.Acme;

namespace Fenvodor.Apim;

/// <summary>Mints signed assertions</summary>
public sealed class AssertionSigner : System.IEquatable<AssertionSigner>
{
    // The scope claim's name.
    private const string ScopeClaim = "scope";

    // The handler's default times are switched off, so the token's time stamps come from the minting clock alone.
    private static readonly JsonWebTokenHandler s_handler = new() { SetDefaultTimesOnTokenCreation = false };
    private readonly string _issuer;
    private readonly string? _subject;
    private readonly string _audience;
    private readonly string? _scope;
    private readonly System.TimeSpan _lifetime;
    private readonly SigningCredentials _credentials;
    /// <summary>
    /// The text that Equals and GetHashCode compare. Two signers built from the same settings and
    /// key are equal, even though each holds its own key object.
    /// </summary>
    private readonly string _identity;

    /// <summary>Initialises a new instance of the <see cref="AssertionSigner"/> class.</summary>
    /// <param name="issuer">The assertion's issuer.</param>
    /// <param name="subject">The assertion's subject claim; null to leave it off.</param>
    /// <param name="audience">The token endpoint it is lodged with.</param>
    /// <param name="scope">The assertion's scope claim, space separated; null to leave it off.</param>
    /// <param name="lifetime">How long a minted assertion lives.</param>
    /// <param name="algorithm">The JWT algorithm to sign with.</param>
    /// <param name="keyId">The key's id to stamp in the token header; null to leave it off.</param>
    /// <param name="key">The signing key in its text form, as
    /// <see cref="Fenvodor.Contracts.UpstreamKeys.SigningKeyOf"/> reads it.</param>
    public AssertionSigner(
        string issuer, string? subject, string audience, string? scope, System.TimeSpan lifetime, string algorithm,
        string? keyId, string key)
    {
        // Subject, scope and key id may be null; the other arguments may not.
        System.ArgumentNullException.ThrowIfNull(issuer);
        System.ArgumentNullException.ThrowIfNull(audience);
        System.ArgumentNullException.ThrowIfNull(algorithm);
        System.ArgumentNullException.ThrowIfNull(key);

        // The key is met here, so a key that can't sign with its algorithm is refused when the version is applied rather than at the first token request after.
        SecurityKey security = Fenvodor.Contracts.UpstreamKeys.SigningKeyOf(key, algorithm) switch
        {
            RSA rsa => new RsaSecurityKey(rsa) { KeyId = keyId },
            ECDsa ecdsa => new ECDsaSecurityKey(ecdsa) { KeyId = keyId },
            _ => throw new System.ArgumentException($"The API version's signing key can't sign {algorithm}. Store a private key that can, and apply the version again.", nameof(key)),
        };

        _issuer = issuer;
        _subject = subject;
        _audience = audience;
        _scope = scope;
        _lifetime = lifetime;
        _credentials = new SigningCredentials(security, algorithm);
        // The lifetime goes in as ticks under the invariant culture, so the text doesn't vary by
        // culture. The key goes in only as its SHA-256 hash in hex, so the identity holds no key
        // text.
        _identity = IdentityOf(issuer, subject, audience, scope, lifetime.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture), algorithm, keyId, System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))));
    }

    /// <summary>An assertion, minted at <paramref name="now"/>.</summary>
    /// <param name="now">The minting time.</param>
    public string Sign(System.DateTimeOffset now)
    {
        // A new GUID on every call, written as 32 hex digits with no hyphens, so no two minted
        // assertions share a jti.
        var claims = new Dictionary<string, object>(System.StringComparer.Ordinal) { ["jti"] = System.Guid.NewGuid().ToString("N"), };

        // A null subject or scope leaves the claim out rather than sending it empty.
        if (_subject is not null)
        {
            claims["sub"] = _subject;
        }

        if (_scope is not null)
        {
            claims[ScopeClaim] = _scope;
        }

        // Both times come from now alone. Minted at 12:00:00 with a five-minute lifetime, the
        // assertion expires at 12:05:00.
        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = _issuer,
            Audience = _audience,
            IssuedAt = now.UtcDateTime,
            Expires = (now + _lifetime).UtcDateTime,
            Claims = claims,
            SigningCredentials = _credentials,
        };

        return s_handler.CreateToken(descriptor);
    }

    /// <inheritdoc/>
    public bool Equals(AssertionSigner? other) =>
        other is not null && string.Equals(_identity, other._identity, System.StringComparison.Ordinal);

    /// <inheritdoc/>
    public override bool Equals(object? obj) => Equals(obj as AssertionSigner);

    /// <inheritdoc/>
    public override int GetHashCode() => System.StringComparer.Ordinal.GetHashCode(_identity);

    // A length prefix marks each field's extent, so no value can run into the next field; a null field is marked apart from an empty one.
    private static string IdentityOf(params System.ReadOnlySpan<string?> fields)
    {
        // For the fields "ab", null and "" this yields "2:ab;-;0:;".
        var builder = new System.Text.StringBuilder();

        foreach (var field in fields)
        {
            if (field is null)
            {
                builder.Append("-;");
            }
            else
            {
                builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"{field.Length}:{field};");
            }
        }

        return builder.ToString();
    }
}
