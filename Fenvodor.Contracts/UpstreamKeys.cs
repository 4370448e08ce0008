using System.Security.Cryptography;
using System.Text.Json;

namespace Fenvodor.Contracts;

/// <summary>Reads the keys an API version signs its upstream assertions with.</summary>
public static class UpstreamKeys
{
    /// <summary>
    /// The private key in <paramref name="key"/> (PEM) that can sign <paramref name="algorithm"/>: an
    /// <see cref="RSA"/> key for RS and PS, an <see cref="ECDsa"/> key on the matching curve for ES; null
    /// otherwise. It never throws.
    /// </summary>
    public static AsymmetricAlgorithm? SigningKeyOf(string key, string algorithm)
    {
        AsymmetricAlgorithm? signing = null;
        try
        {
            switch (algorithm)
            {
                case "RS256" or "RS384" or "RS512" or "PS256" or "PS384" or "PS512":
                    var rsa = RSA.Create();
                    signing = rsa;
                    rsa.ImportFromPem(key);
                    // Throws without the private half.
                    rsa.ExportParameters(true);
                    return rsa;

                case "ES256" or "ES384" or "ES512":
                    var ecdsa = ECDsa.Create();
                    signing = ecdsa;
                    ecdsa.ImportFromPem(key);
                    ecdsa.ExportParameters(true);
                    return ecdsa.KeySize == algorithm switch { "ES256" => 256, "ES384" => 384, _ => 521 } ? ecdsa : Drop(ecdsa);

                default:
                    return null;
            }
        }
        catch (Exception failure) when (failure is ArgumentException or CryptographicException)
        {
            return Drop(signing);
        }
    }

    /// <summary>
    /// The service-account key file in <paramref name="serviceAccount"/> (JSON with <c>client_email</c>,
    /// <c>token_uri</c>, <c>private_key_id</c> and <c>private_key</c>); null for empty input.
    /// </summary>
    /// <exception cref="FormatException">The text is not such a key file.</exception>
    public static ServiceAccountKey? KeyFileOf(string? serviceAccount)
    {
        if (string.IsNullOrWhiteSpace(serviceAccount))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(serviceAccount, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = document.RootElement;
            var issuer = TextOf(root, "client_email");
            var endpoint = TextOf(root, "token_uri");
            var key = TextOf(root, "private_key");

            if (issuer is null || key is null || !Uri.TryCreate(endpoint, UriKind.Absolute, out var tokenEndpoint)
                || (tokenEndpoint.Scheme != Uri.UriSchemeHttps && tokenEndpoint.Scheme != Uri.UriSchemeHttp))
            {
                throw new FormatException("The service account key file needs client_email, an absolute token_uri and private_key. Store the key file as its issuer wrote it.");
            }

            return new ServiceAccountKey(issuer, tokenEndpoint, TextOf(root, "private_key_id"), key);
        }
        catch (JsonException failure)
        {
            throw new FormatException("The service account key file is not JSON. Store the key file as its issuer wrote it.", failure);
        }
    }

    private static string? TextOf(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text
            ? text
            : null;

    private static AsymmetricAlgorithm? Drop(AsymmetricAlgorithm? key)
    {
        key?.Dispose();
        return null;
    }
}

/// <summary>
/// A service-account key file: the account the assertions are issued by, the token endpoint they are
/// lodged with, the key's id and its PEM private key.
/// </summary>
public sealed record ServiceAccountKey(string Issuer, Uri TokenEndpoint, string? KeyId, string PrivateKey);
