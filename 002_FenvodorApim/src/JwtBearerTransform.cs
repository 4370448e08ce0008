using System.Net.Http.Headers;
using Fenvodor.Contracts;
using Yarp.ReverseProxy.Transforms;
using Yarp.ReverseProxy.Transforms.Builder;

namespace Fenvodor.Apim;

/// <summary>
/// "authenticate-as": "jwt-bearer". Trades one assertion for an access token and puts that on the
/// upstream request. No other part of the upstream-authentication contract is touched.
/// </summary>
/// <remarks>
/// An access token is worth reusing: one grant serves every following request, so the grant is built
/// once per route rather than per request.
/// </remarks>
public sealed class JwtBearerTransform(UpstreamTokens tokens) : ITransformFactory
{
    /// <summary>The value of <c>upstreamAuth.authenticateAs</c> this transform handles.</summary>
    public const string Name = "fenvodor-jwt-bearer";

    /// <summary>The jwt-bearer grant of RFC 7523, dictated by the profile rather than configured.</summary>
    const string JwtBearerGrant = "urn:ietf:params:oauth:grant-type:jwt-bearer";

    /// <summary>Whether the upstream authentication declared on a route names this transform.</summary>
    /// <param name="context">The transform's validation.</param>
    /// <param name="transformValues">The transform's settings, keyed by transform name.</param>
    public bool Validate(TransformRouteValidationContext context, IReadOnlyDictionary<string, string> transformValues)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(transformValues);

        // Returning false leaves the route to other factories. Once the name is present, a bad
        // block is reported as an error rather than passed on.
        if (!transformValues.TryGetValue(Name, out _))
            return false;

        if (Problem(transformValues) is { } problem)
            context.Errors.Add(new ArgumentException(problem, nameof(transformValues)));

        return true;
    }

    /// <summary>Attaches the upstream authentication named on the route.</summary>
    /// <param name="context">The transform's build context.</param>
    /// <param name="transformValues">The transform's settings, keyed by transform name.</param>
    public bool Build(TransformBuilderContext context, IReadOnlyDictionary<string, string> transformValues)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(transformValues);

        // The entry's value is the key the token is cached under.
        if (!transformValues.TryGetValue(Name, out var cacheKey))
            return false;

        // The destination is read once, here, and the transform closes over it.
        var grant = GrantOf(transformValues) with { Tls = UpstreamTls.Of(transformValues) };

        // Runs per request. The grant is shared, and the route's cache key decides which token is
        // reused.
        context.AddRequestTransform(async transform =>
        {
            var outbound = transform.ProxyRequest.Headers;

            var token = await tokens.GetAsync(cacheKey, grant);
            // Replaces any Authorization the client sent.
            outbound.Authorization = new AuthenticationHeaderValue("Bearer", token);
        });

        return true;
    }

    /// <summary>The problem with a jwt-bearer setting block, without reading any key material.</summary>
    /// <param name="values">The setting block, keyed by setting name.</param>
    /// <returns>Null when the block can use jwt-bearer.</returns>
    public static string? Problem(IReadOnlyDictionary<string, string> values) =>
        UpstreamSettings.Problem(new UpstreamAuth("jwt-bearer", values, null), "")?.Item2;

    /// <summary>The grant a setting block describes, from values already known to be usable.</summary>
    /// <param name="values">The setting block.</param>
    public static AssertionGrant GrantOf(IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        // An empty scope counts as none, so no empty scope is signed or sent.
        var scope = values.GetValueOrDefault("scope") is { Length: > 0 } named ? named : null;
        var minimumLifetime = UpstreamSettings.LifetimeOf(values);

        var fields = new List<KeyValuePair<string, string>>(1)
        {
            // The grant is the protocol's, not the operator's, so it is written here and nowhere else.
            new("grant_type", JwtBearerGrant)
        };

        // A bound key supplies the issuer, the token endpoint and the signing key.
        if (UpstreamKeys.KeyFileOf(values.GetValueOrDefault("serviceAccount")) is { } keyFile)
        {
            // With a bound key the algorithm is always RS256, the audience is the key's token
            // endpoint, and subject has no fallback. Scope goes only into the assertion, not the
            // form.
            var tokenEndpoint = keyFile.TokenEndpoint;
            var signer = new AssertionSigner(keyFile.Issuer,
                values.GetValueOrDefault("subject"),
                tokenEndpoint.OriginalString, scope, minimumLifetime,
                "RS256", keyFile.KeyId, keyFile.PrivateKey);

            return new AssertionGrant(tokenEndpoint, TokenGrant.Encode(fields), "assertion",
                TokenGrant.Encode(UpstreamAuthCompiler.FormFieldsOf(values)), signer, false);
        }

        // The indexers throw when a setting is absent, so this relies on Problem having passed the
        // block.
        var endpoint = values["tokenEndpoint"];
        var issuer = values["issuer"];
        var destination = new Uri(endpoint);

        // Subject falls back to the issuer and audience to the endpoint text.
        var assertion = new AssertionSigner(issuer,
            values.GetValueOrDefault("subject") ?? issuer,
            values.GetValueOrDefault("audience") ?? endpoint,
            scope, minimumLifetime,
            UpstreamSettings.AlgorithmOf(values),
            values.GetValueOrDefault("keyId"),
            values["signingKey"]);

        // On this path scope is both signed and sent as a form field.
        if (scope is not null)
            fields.Add(new KeyValuePair<string, string>("scope", scope));

        return new AssertionGrant(destination, TokenGrant.Encode(fields), "assertion",
            TokenGrant.Encode(UpstreamAuthCompiler.FormFieldsOf(values)), assertion, false);
    }
}
