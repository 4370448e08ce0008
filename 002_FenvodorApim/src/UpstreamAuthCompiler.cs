using System;
using System.Collections.Generic;
using System.Linq;

using Fenvodor.Contracts;

namespace Fenvodor.Apim;

/// <summary>
/// Turns the authentication the gateway was asked to apply to an upstream into the
/// request transforms YARP applies to it: one header per credential it holds, one
/// transform of the tokens an identity issuer grants, or none.
///
/// Validation goes through the gateway contract's <see cref="UpstreamSettings"/>.
/// </summary>
public static class UpstreamAuthCompiler
{
    /// <summary>
    /// Marks a parameter as a field of the token request's body rather than an
    /// extra header. This prefix is a gateway convention, used nowhere in the contract.
    /// </summary>
    public const string FormFieldPrefix = "form:";

    private const string Authorization = "Authorization";

    /// <summary>
    /// Whether the transform fetches a token from an issuer, which is what an
    /// operator has to have configured endpoints and credentials for.
    /// </summary>
    /// <remarks>
    /// JWT bearer is a token fetcher. The RFC 7523 grant exchanges an assertion for a
    /// token exactly as the client-credentials grant does.
    /// </remarks>
    public static bool FetchesToken(IReadOnlyDictionary<string, string> transform)
    {
        // Only the two marker keys written by TokenTransform are checked. Every other key is
        // ignored.
        ArgumentNullException.ThrowIfNull(transform);

        return transform.ContainsKey("fenvodor-oidc-client-credentials")
            || transform.ContainsKey("fenvodor-jwt-bearer");
    }

    /// <remarks>
    /// Invalid authentication is refused here with the reason the contract gives, and
    /// no transform is built. No authentication at all compiles to no transforms.
    /// </remarks>
    public static bool TryCompile(UpstreamAuth authentication, string tokenCacheKey, out System.Collections.Generic.IReadOnlyDictionary<string, string>[] transforms, [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string problem)
    {
        // Both outputs are set before any return, so a null or refused authentication leaves an
        // empty array, never null.
        transforms = System.Array.Empty<IReadOnlyDictionary<string, string>>();
        problem = null;

        if (authentication is null)
        {
            return true;
        }

        // Validation runs before any parameter is read. The branches below index keys such as
        // username and password without checking for them.
        if (Fenvodor.Contracts.UpstreamSettings.Problem(authentication, "") is (_, var reason))
        {
            problem = reason;

            return false;
        }

        var parameters = authentication.Parameters ?? new Dictionary<string, string>();

        switch (Fenvodor.Contracts.UpstreamSettings.TypeOf(authentication.Type))
        {
            case "header":
                // The header type maps each parameter to its own header: the key is the header
                // name and the value is the header value.
                transforms = parameters.Select(parameter => SetHeader(parameter.Key, parameter.Value)).ToArray();

                return true;

            case "basic":
                // For example, username "a" and password "b" give "a:b", which becomes the header
                // "Basic YTpi". A missing key would throw here, so this relies on the validation
                // above.
                var credentials = parameters["username"] + ":" + parameters["password"];

                transforms = new[] { SetHeader(Authorization, "Basic " + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credentials))) };

                return true;

            case "oidc":
                transforms = new[] { TokenTransform("fenvodor-oidc-client-credentials", authentication, tokenCacheKey) };

                return true;

            case "jwt-bearer":
                transforms = new[] { TokenTransform("fenvodor-jwt-bearer", authentication, tokenCacheKey) };

                return true;

            default:
                // This is reached only if TypeOf returns a type that validation passed but that no
                // case above handles.
                throw new System.Diagnostics.UnreachableException($"The gateway accepted the authentication type '{authentication.Type}' but has no transform for it. This is a defect of the gateway. Report it with this exception.");
        }
    }

    /// <summary>
    /// The form fields an operator named for an adapter's token request, in an order the
    /// fingerprint can rely on: the same parameters give the same order whatever order the
    /// client wrote them in, which is what lets equal requests share a cache entry.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> FormFieldsOf(IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        // The prefix match is ordinal, so it is case-sensitive. For example, {"form:scope": "x",
        // "form:audience": "y", "tenant": "t"} gives audience=y and then scope=x, and tenant is
        // dropped.
        return values
            .Where(value => value.Key.StartsWith(FormFieldPrefix, System.StringComparison.Ordinal))
            .OrderBy(value => value.Key, System.StringComparer.Ordinal)
            .Select(value => new KeyValuePair<string, string>(
                value.Key[FormFieldPrefix.Length..], value.Value));
    }

    /// <summary>
    /// The transform's own parameters, with the fetch key appended. The client-credentials
    /// pair is copied through untouched - the token request names them itself.
    /// </summary>
    private static Dictionary<string, string> TokenTransform(string name, UpstreamAuth authentication, string tokenCacheKey)
    {
        // The new dictionary uses ordinal keys and is written to below, while the authentication's
        // own Parameters dictionary is left untouched.
        var transform = new Dictionary<string, string>(
            authentication.Parameters ?? new Dictionary<string, string>(), System.StringComparer.Ordinal);

        // The marker key carries the cache key and is what FetchesToken looks for. It replaces any
        // parameter of the same name.
        transform[name] = tokenCacheKey;

        foreach (var (prefixed, value) in authentication.AdditionalParameters
            ?? new Dictionary<string, string>())
        {
            // Additional parameters get the prefix so that FormFieldsOf returns them. Such a
            // parameter replaces a configured parameter that already had the same prefixed name.
            transform[FormFieldPrefix + prefixed] = value;
        }

        return transform;
    }

    /// <summary>The transform YARP applies for one request header.</summary>
    private static Dictionary<string, string> SetHeader(string name, string value) => new(System.StringComparer.Ordinal)
    {
        ["RequestHeader"] = name,
        ["Set"] = value,
    };
}
