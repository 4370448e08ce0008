using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// The gateway's OIDC key resolution and token validation: a token is checked against the serving table's pushed keys
/// when it carries a key id one of them holds - a confidential client whose key the platform pushed needs no discovery
/// at all - and against its issuer's discovery document otherwise, both through Microsoft.IdentityModel's JWT handler.
/// A validated token is cached by a hash of the token until it expires.
/// </summary>
/// <remarks>
/// The validation parameters carry the key set explicitly, so validation does not refresh a pushed key set from a
/// discovery document when a signing key went missing.
/// </remarks>
public sealed class OidcTokenValidator : IDisposable
{
    // A rejection is not cached - caching it would only let arbitrary tokens choose cache entries. A validated token's
    // entry lives until the token expires; pushed key sets are mapped once per table and released with it.
    private readonly ConditionalWeakTable<RouteTable, JsonWebKeySet> _platformKeys = new();
    /// <summary>
    /// Claim types keep their JWT names instead of being mapped to longer claim type URIs.
    /// </summary>
    private readonly JsonWebTokenHandler _handler = new() { MapInboundClaims = false };
    /// <summary>
    /// No size limit is set; entries leave only at their token's expiry or on Dispose.
    /// </summary>
    private readonly MemoryCache _validated = new(new MemoryCacheOptions());
    private readonly OidcIssuers _issuers;
    private readonly TimeProvider _time;
    private readonly ILogger<OidcTokenValidator> _logger;

    /// <summary>Builds the validator over the shared issuer connections, the clock its checks read, and the logger.</summary>
    public OidcTokenValidator(OidcIssuers issuers, TimeProvider time, ILogger<OidcTokenValidator> logger)
    {
        _issuers = issuers;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Whether the JWT in `token` is signed by a key the serving table pushed - for a confidential client whose key the
    /// platform has pushed, resolution needs no discovery at all - or else by a key from the client's configured
    /// issuer's discovery document, and is valid, unexpired, and audienced for this client.
    /// </summary>
    public async Task<bool> ValidateAsync(
        string token,
        OidcCredential oidc,
        RouteTable table,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(oidc);
        ArgumentNullException.ThrowIfNull(table);

        // A route's configured issuer and audience are required: without them there is nothing to validate a token
        // against.
        if (string.IsNullOrEmpty(oidc.Issuer) || string.IsNullOrEmpty(oidc.Audience))
        {
            return false;
        }

        // The cache of a passing token, checked against the route's own expectation - two routes naming the same
        // issuer and audience may share an entry, which is the decision the route itself would have reached.
        var cacheKey = SecretHash.Sha256Hex(token);

        // Expiry is checked against the injected clock as well, because the cache removes entries
        // on its own clock; under a different TimeProvider the entry could otherwise outlive the
        // token.
        if (_validated.TryGetValue(cacheKey, out ValidatedToken? entry)
            && entry is not null
            && entry.Expires > _time.GetUtcNow())
        {
            // A cached pass never revalidates: if this route names another issuer or an audience
            // the token lacks, the answer is false without a fresh check.
            return entry.Opens(oidc);
        }

        // An unreadable token is a failed verification too - fail closed rather than throwing on client input.
        JsonWebToken parsed;

        try
        {
            // Only parses; no signature, issuer or lifetime is checked yet.
            parsed = _handler.ReadJsonWebToken(token);
        }
        catch (Exception exception) when (exception is ArgumentException or SecurityTokenException)
        {
            return false;
        }

        // Validated under the route's configured issuer, which the check below can only reject - the `iss` a token
        // carries means nothing this side trusts until it replays the route's own configuration. A mismatch is the
        // same fail-closed refusal an unreadable token gets.
        if (!string.Equals(parsed.Issuer, oidc.Issuer, StringComparison.Ordinal))
        {
            return false;
        }

        // A token signed by a key the table pushed needs no discovery round trip at all: the key set rides the
        // serving table as a JWK Set, mapped once per table. A `kid` the set does not hold falls through to the
        // issuer's document: it can be a rotation the pushed set simply has not caught up to, and a forged `kid`
        // earns no more than the signature check that follows.
        IList<SecurityKey> keys = PlatformKeysOf(table, parsed.Kid);
        // Also true when the token has no kid, since PlatformKeysOf returns nothing then.
        var fromIssuer = keys.Count == 0;

        if (fromIssuer)
        {
            try
            {
                keys = await _issuers.KeysAsync(oidc.Issuer, cancellationToken);
            }
            catch (InvalidOperationException exception)
            {
                // The issuer's discovery document could not be read - the request refuses, and the logged reason names
                // what the caller cannot see.
                _logger.LogWarning(exception,
                    "The keys of issuer '{Issuer}' could not be read, so the gateway refuses its tokens until the issuer can be reached.",
                    oidc.Issuer);

                return false;
            }
        }

        // ValidateTokenAsync reports failure in its result rather than throwing, so every invalid
        // token ends in the branch below.
        var result = await _handler.ValidateTokenAsync(token, Parameters(oidc, keys));

        if (!result.IsValid)
        {
            // A key this side did not hold may be one the issuer rotated moments ago - fetch its document again, so
            // the rejection's own retry finds the new key behind a refreshed cache instead of waiting out the refresh
            // interval. Platform keys the table pushed are not refreshed from the document.
            if (fromIssuer && result.Exception is SecurityTokenSignatureKeyNotFoundException)
            {
                // Only a missing key triggers a refresh; an expired or misaudienced token leaves
                // the cached document alone.
                _issuers.RequestRefresh(oidc.Issuer);
            }

            _logger.LogDebug(result.Exception,
                "A token of issuer '{Issuer}' for audience '{Audience}' was refused.",
                oidc.Issuer, oidc.Audience);

            return false;
        }

        var validated = (JsonWebToken)result.SecurityToken;

        // ValidTo is UTC, so a zero offset keeps the instant: a token expiring in ten minutes gets
        // a cache entry that lasts ten minutes.
        var expires = new DateTimeOffset(validated.ValidTo, TimeSpan.Zero);

        // Every audience is kept, so a route with another audience this token also carries can
        // reuse the entry through Opens.
        _validated.Set(
            cacheKey,
            new ValidatedToken(validated.Issuer, [.. validated.Audiences], expires),
            expires);

        return true;
    }

    /// <summary>Disposes the validated-token cache.</summary>
    public void Dispose()
        => _validated.Dispose();

    // This issuer, this client's audience, unexpired, and signed by one of the given keys.
    private static TokenValidationParameters Parameters(OidcCredential oidc, IList<SecurityKey> keys)
        => new()
        {
            ValidIssuer = oidc.Issuer,
            ValidAudience = oidc.Audience,
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            RequireAudience = true,
            RequireExpirationTime = true,
            RequireSignedTokens = true,
            IssuerSigningKeys = keys
        };

    /// <summary>
    /// The table's pushed signing keys that carry `kid`; the table's key set is parsed lazily, once per table, and a set
    /// that does not parse is empty rather than an error - its tokens fall through to the issuer's document.
    /// </summary>
    private List<SecurityKey> PlatformKeysOf(RouteTable table, string? kid)
    {
        if (string.IsNullOrEmpty(kid))
        {
            return [];
        }

        // Keyed weakly on the table: its parsed set is dropped once the table itself is collected,
        // and a new table is parsed afresh.
        var keySet = _platformKeys.GetValue(table, static value =>
        {
            try
            {
                return new JsonWebKeySet(value.Jwks);
            }
            catch (Exception exception) when (exception is ArgumentException or JsonException)
            {
                return new JsonWebKeySet();
            }
        });

        // Every signing key with this kid is returned, not just the first; validation then accepts
        // a signature from any of them.
        return keySet.GetSigningKeys()
            .Where(key => string.Equals(key.KeyId, kid, StringComparison.Ordinal))
            .ToList();
    }

    // The outcome this side replays under a route's own expectation - issuer and audience named, never the validator's.
    private sealed record ValidatedToken(string Issuer, string[] Audiences, DateTimeOffset Expires)
    {
        public bool Opens(OidcCredential oidc)
            => string.Equals(Issuer, oidc.Issuer, StringComparison.Ordinal)
               && Audiences.Contains(oidc.Audience, StringComparer.Ordinal);
    }
}
