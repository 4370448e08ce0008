/*
 * Turns an API version's OIDC client settings into a token grant and acts as a YARP transform
 * factory: it checks those settings when routes are validated, and at build time it adds a request
 * transform that sets a bearer token on each proxied request. Build pairs the grant with the
 * version's TLS settings and fetches tokens through UpstreamTokens, keyed by the value stored
 * under Name.
 */
using System.Net.Http.Headers;

using Fenvodor.Contracts;

using Yarp.ReverseProxy.Transforms;
using Yarp.ReverseProxy.Transforms.Builder;

namespace Fenvodor.Apim;

/// <summary>
/// Authenticates the backend exchange with the API version's own OIDC client: before each proxied request it gets
/// a token from <see cref="UpstreamTokens"/> (one upstream request per token lifetime, however
/// many requests flow), and sends it as the Authorization header.
/// </summary>
public sealed class ClientCredentialsTransform : ITransformFactory
{
    private readonly UpstreamTokens _tokens;

    /// <summary>
    /// The transform key this factory answers to; its value in a route's transform values is also
    /// the token cache key in Build.
    /// </summary>
    public const string Name = "fenvodor-oidc-client-credentials";

    private const string ClientAssertionType = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";

    public ClientCredentialsTransform(UpstreamTokens tokens)
    {
        _tokens = tokens;
    }

    /// <see cref="UpstreamSettings.Problem"/>.
    public static string Problem(IReadOnlyDictionary<string, string> values)
    {
        var problem = UpstreamSettings.Problem(new UpstreamAuth("oidc", values, null), "");
        // Only the message half of the problem pair is surfaced; null means the settings passed.
        return problem.HasValue ? problem.Value.Item2 : null;
    }

    /// <summary>
    /// The grant an API version's settings describe.
    /// </summary>
    public static TokenGrant GrantOf(IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        var endpoint = values["tokenEndpoint"];
        var clientId = values["clientId"];
        var style = values.GetValueOrDefault("clientCredentialStyle");

        var scope = values.GetValueOrDefault("scope");
        var form = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("grant_type", "client_credentials") };
        // An empty or missing scope is left out of the form rather than sent blank.
        if (scope is { Length: > 0 })
        {
            form.Add(new KeyValuePair<string, string>("scope", scope));
        }

        // With PrivateKeyJwt the client proves itself with a signed assertion instead of a secret,
        // so this branch returns before clientSecret is read; the extra form fields are encoded
        // apart from the base form and handed to AssertionGrant with the signer.
        if (style == "PrivateKeyJwt")
        {
            form.Add(new KeyValuePair<string, string>("client_id", clientId));
            form.Add(new KeyValuePair<string, string>("client_assertion_type", ClientAssertionType));
            var signer = new AssertionSigner(clientId, clientId, endpoint, null, UpstreamSettings.LifetimeOf(values), UpstreamSettings.AlgorithmOf(values), values.GetValueOrDefault("keyId"), values["signingKey"]);

            return new AssertionGrant(new Uri(endpoint), TokenGrant.Encode(form), "client_assertion", TokenGrant.Encode(UpstreamAuthCompiler.FormFieldsOf(values)), signer, true);
        }

        // Any style other than PrivateKeyJwt or PostBody, including none at all, falls through to
        // the Basic header below.
        var secret = values["clientSecret"];
        var isPostBody = style == "PostBody";
        if (isPostBody)
        {
            form.Add(new KeyValuePair<string, string>("client_id", clientId));
            form.Add(new KeyValuePair<string, string>("client_secret", secret));
        }

        form.AddRange(UpstreamAuthCompiler.FormFieldsOf(values));
        // Id and secret are each percent-escaped before joining, so a colon inside either cannot
        // shift the split: id "a b" and secret "s:1" become "a%20b:s%3A1" before Base64.
        var basic = isPostBody
            ? null
            : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Uri.EscapeDataString(clientId) + ":" + Uri.EscapeDataString(secret)));

        return new ClientSecretGrant(new Uri(endpoint), basic, TokenGrant.Encode(form));
    }

    public bool Validate(TransformRouteValidationContext context, IReadOnlyDictionary<string, string> transformValues)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(transformValues);

        // False means these values belong to another factory, so no errors are recorded for them.
        if (!transformValues.ContainsKey(Name))
        {
            return false;
        }

        var problem = Problem(transformValues);
        if (problem != null)
        {
            context.Errors.Add(new ArgumentException(problem, nameof(transformValues)));
        }

        return true;
    }

    /// <inheritdoc />
    public bool Build(TransformBuilderContext context, IReadOnlyDictionary<string, string> transformValues)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(transformValues);

        if (!transformValues.TryGetValue(Name, out var cacheKey))
        {
            return false;
        }

        // a version set a trust policy, and the grant carries it to its exchange
        var grant = GrantOf(transformValues) with { Tls = UpstreamTls.Of(transformValues) };

        context.AddRequestTransform(async transform =>
        {
            var headers = transform.ProxyRequest.Headers;
            // The cache key and grant are captured once at build time and passed again on every
            // proxied request.
            var token = await _tokens.GetAsync(cacheKey, grant);
            headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        });
        return true;
    }
}
