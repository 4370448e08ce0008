using System.Globalization;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Contracts;

/// <summary>
/// Checks and reads an API version's upstream settings. <see cref="Problem(UpstreamAuth, string)"/> refuses
/// whatever the gateway would otherwise read unchecked, and ignores keys it does not know, since the compiled
/// transforms carry keys of the gateway's own.
/// </summary>
public static class UpstreamSettings
{
    /// <summary>The setting holding an assertion's lifetime in seconds.</summary>
    private const string LifetimeKey = "assertionLifetime";

    /// <summary>The setting holding an assertion's JWT algorithm.</summary>
    private const string AlgorithmKey = "signingAlgorithm";

    /// <summary>An assertion's lifetime when the settings name none.</summary>
    private static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(5);

    private const string DefaultAlgorithm = "RS256";

    private static readonly string[] s_algorithms = ["RS256", "RS384", "RS512", "PS256", "PS384", "PS512", "ES256", "ES384", "ES512"];

    /// <summary>The field and reason the authentication can't be used for, or null when it can.</summary>
    /// <param name="authentication">The version's upstream authentication.</param>
    /// <param name="path">The field path the reported field is placed under; empty for none.</param>
    public static (string Field, string Message)? Problem(UpstreamAuth authentication, string path)
    {
        ArgumentNullException.ThrowIfNull(authentication);

        if (string.IsNullOrWhiteSpace(authentication.Type))
        {
            return (FieldOf(path, "type"), "The upstream authentication names no type. Use header, basic, oidc or jwt-bearer.");
        }

        var values = authentication.Parameters ?? new Dictionary<string, string>();
        var parameters = FieldOf(path, "parameters");

        switch (TypeOf(authentication.Type))
        {
            case "header":
                return values.Keys.FirstOrDefault(string.IsNullOrWhiteSpace) is not null
                    ? (parameters, "A header of the upstream authentication has no name. Name each header.")
                    : values.FirstOrDefault(pair => pair.Value is null) is { Key: { } unset }
                        ? (FieldOf(parameters, unset), $"The header '{unset}' of the upstream authentication has no value. Give it one.")
                        : null;

            case "basic":
                return Missing(values, parameters, "username", "basic")
                    ?? (values.GetValueOrDefault("password") is null
                        ? (FieldOf(parameters, "password"), "The basic upstream authentication has no password. Set one.")
                        : null);

            case "oidc":
                return Endpoint(values, parameters)
                    ?? Missing(values, parameters, "clientId", "oidc")
                    ?? (values.GetValueOrDefault("clientCredentialStyle") == "PrivateKeyJwt"
                        ? Missing(values, parameters, "signingKey", "oidc") ?? Assertion(values, parameters, true)
                            ?? Signing(values["signingKey"], AlgorithmOf(values), parameters, "signingKey")
                        : Missing(values, parameters, "clientSecret", "oidc"));

            case "jwt-bearer":
                if (!string.IsNullOrWhiteSpace(values.GetValueOrDefault("serviceAccount")))
                {
                    string key;
                    try
                    {
                        key = UpstreamKeys.KeyFileOf(values["serviceAccount"])!.PrivateKey;
                    }
                    catch (FormatException failure)
                    {
                        return (FieldOf(parameters, "serviceAccount"), failure.Message);
                    }

                    // A service account's key signs RS256.
                    return Assertion(values, parameters, false) ?? Signing(key, "RS256", parameters, "serviceAccount");
                }

                return Endpoint(values, parameters)
                    ?? Missing(values, parameters, "issuer", "jwt-bearer")
                    ?? Missing(values, parameters, "signingKey", "jwt-bearer")
                    ?? Assertion(values, parameters, true)
                    ?? Signing(values["signingKey"], AlgorithmOf(values), parameters, "signingKey");

            default:
                return (FieldOf(path, "type"), $"The upstream authentication type '{authentication.Type}' is unknown. Use header, basic, oidc or jwt-bearer.");
        }
    }

    /// <summary>The field and reason the connection settings can't be used for, or null when they can.</summary>
    /// <param name="connection">The version's connection settings.</param>
    /// <param name="path">The field path the reported field is placed under; empty for none.</param>
    public static (string Field, string Message)? Problem(UpstreamConnection connection, string path)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // A certificate to present must be held; an issued one is held once the platform or the site made it.
        return connection.ClientCertificate is { } certificate && string.IsNullOrWhiteSpace(certificate.Value)
            ? (FieldOf(path, "clientCertificate"), certificate.Issued
                ? $"The client certificate '{certificate.Name}' the upstream is shown has not been issued yet. The version is served once it is."
                : "The connection names a client certificate without its value. Store the certificate chain and key as PEM.")
            : null;
    }

    /// <summary>The authentication type in its one spelling: <c>header</c>, <c>basic</c>, <c>oidc</c> or <c>jwt-bearer</c>.</summary>
    public static string TypeOf(string type)
    {
        ArgumentNullException.ThrowIfNull(type);
        return type.Trim().ToLowerInvariant();
    }

    /// <summary>The lifetime of a minted assertion: the positive number of seconds set, or five minutes.</summary>
    public static TimeSpan LifetimeOf(IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return TryLifetime(values.GetValueOrDefault(LifetimeKey), out var lifetime) ? lifetime : DefaultLifetime;
    }

    /// <summary>The JWT algorithm assertions are signed with: RS, PS or ES with 256, 384 or 512; RS256 when unset.</summary>
    public static string AlgorithmOf(IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.GetValueOrDefault(AlgorithmKey) is { } algorithm && s_algorithms.Contains(algorithm, StringComparer.Ordinal)
            ? algorithm
            : DefaultAlgorithm;
    }

    private static (string, string)? Missing(IReadOnlyDictionary<string, string> values, string parameters, string key, string type) =>
        string.IsNullOrWhiteSpace(values.GetValueOrDefault(key))
            ? (FieldOf(parameters, key), $"The {type} upstream authentication has no {key}. Set it.")
            : null;

    private static (string, string)? Endpoint(IReadOnlyDictionary<string, string> values, string parameters) =>
        Uri.TryCreate(values.GetValueOrDefault("tokenEndpoint"), UriKind.Absolute, out var endpoint)
        && (endpoint.Scheme == Uri.UriSchemeHttps || endpoint.Scheme == Uri.UriSchemeHttp)
            ? null
            : (FieldOf(parameters, "tokenEndpoint"), "The upstream authentication's tokenEndpoint is not an absolute http or https address. Set the token endpoint's full address.");

    private static (string, string)? Assertion(IReadOnlyDictionary<string, string> values, string parameters, bool algorithm)
    {
        if (values.GetValueOrDefault(LifetimeKey) is { } lifetime && !TryLifetime(lifetime, out _))
        {
            return (FieldOf(parameters, LifetimeKey), $"The assertion lifetime '{lifetime}' is not a positive number of seconds.");
        }

        return algorithm && values.GetValueOrDefault(AlgorithmKey) is { } named && !s_algorithms.Contains(named, StringComparer.Ordinal)
            ? (FieldOf(parameters, AlgorithmKey), $"The signing algorithm '{named}' is not supported. Use one of {string.Join(", ", s_algorithms)}.")
            : null;
    }

    private static (string, string)? Signing(string key, string algorithm, string parameters, string name)
    {
        using var signing = UpstreamKeys.SigningKeyOf(key, algorithm);
        return signing is null ? (FieldOf(parameters, name), $"The key in the upstream authentication's {name} can't sign {algorithm}. Store a private key that can.") : null;
    }

    private static bool TryLifetime(string? text, out TimeSpan lifetime)
    {
        lifetime = default;
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) || seconds <= 0)
        {
            return false;
        }

        lifetime = TimeSpan.FromSeconds(seconds);
        return true;
    }

    private static string FieldOf(string path, string name) => path.Length == 0 ? name : path + "." + name;
}
