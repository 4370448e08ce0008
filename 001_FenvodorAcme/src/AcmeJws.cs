using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Fenvodor.Acme;

/// <summary>
/// Request encoding for ACME, per RFC 8555 §6: every request body is a JWS — the payload, base64url-encoded, is signed with the account key and wrapped with that key's public half. P-256 (ES256) throughout.
/// The signature is the raw r||s form JOSE uses, not the ASN.1 one .NET emits by default, which is why the format is named explicitly below rather than left to the default.
/// </summary>
public static class AcmeJws
{
    /// <summary>
    /// The public half of an account key as RFC 7517 says ACME expects it: the coordinates alone, with exactly the members the curve has, in lexicographic order. A surplus member does not merely travel — it is part of the RFC 7638 thumbprint, so it changes the account's identity.
    /// </summary>
    public static JsonObject Jwk(ECDsa key)
    {
        // A null key is refused here rather than surfacing later as a failure inside key export.
        ArgumentNullException.ThrowIfNull(key);

        var parameters = key.ExportParameters(includePrivateParameters: false);

        // Insertion order is the serialized order, and the thumbprint hashes that text, so these
        // four members must stay in this order with no others added. For P-256 each coordinate is
        // 32 bytes, so x and y are 43 characters each.
        return new JsonObject
        {
            ["crv"] = "P-256",
            ["kty"] = "EC",
            ["x"] = Base64Url.EncodeToString(parameters.Q.X),
            ["y"] = Base64Url.EncodeToString(parameters.Q.Y)
        };
    }

    /// <summary>
    /// The account's identity as RFC 7638 defines it: the hash of the members that pin the key down, serialized with nothing around them.
    /// </summary>
    public static string Thumbprint(ECDsa key)
    {
        // The hash is taken over the compact ToJsonString output, with no whitespace. The 32-byte
        // digest encodes to 43 unpadded characters.
        return Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(Jwk(key).ToJsonString())));
    }

    /// <summary>
    /// A challenge response: the token the authority issued, a period, and the account's thumbprint. The proof of control is this string published somewhere the authority can reach — an HTTP path or a DNS TXT value.
    /// </summary>
    public static string KeyAuthorization(string token, ECDsa key)
    {
        // For a token "abc" this gives "abc." followed by the 43-character thumbprint.
        return token + "." + Thumbprint(key);
    }

    /// <summary>
    /// What a dns-01 challenge publishes at _acme-challenge.{name}: the key authorization hashed and base64url-encoded, so the value in DNS reveals nothing about the token or the key themselves.
    /// </summary>
    public static string DnsValue(string keyAuthorization)
    {
        // The SHA-256 digest always encodes to 43 characters, whatever the length of the key
        // authorization.
        return Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(keyAuthorization)));
    }

    /// <summary>
    /// Signs <paramref name="payload"/> as an RFC 8555 §6 request body. Pass a <paramref name="payload"/> of null for POST-as-GET, which is an empty payload segment rather than the JSON text "null". Pass an <paramref name="accountUrl"/> null for the calls that precede having an account, which carry the whole public key inline instead of a kid — the account request, and the external-account binding inside it. Every other call names the account by the URL the authority assigned it, and a stray jwk there is refused outright rather than ignored.
    /// </summary>
    public static string Sign(ECDsa key, string url, string nonce, string? accountUrl, JsonNode? payload)
    {
        ArgumentNullException.ThrowIfNull(key);

        var header = new JsonObject
        {
            ["alg"] = "ES256"
        };

        // A header carries either jwk or kid, never both.
        if (accountUrl is null)
        {
            header["jwk"] = Jwk(key);
        }
        else
        {
            header["kid"] = accountUrl;
        }

        header["nonce"] = nonce;
        header["url"] = url;

        var encodedHeader = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(header.ToJsonString()));
        // A null payload gives an empty segment, so the signed input ends in a bare period.
        // Serializing null would instead sign the four characters of the JSON text null.
        var encodedPayload = payload is null ? string.Empty : Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJsonString()));

        // Both segments are base64url and therefore pure ASCII. The fixed-field format gives 64
        // bytes for P-256: r, then s, 32 bytes each.
        var signature = key.SignData(
            Encoding.ASCII.GetBytes(encodedHeader + "." + encodedPayload),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        // This is the flattened JSON serialization, with the three members the request body
        // carries.
        return new JsonObject
        {
            ["protected"] = encodedHeader,
            ["payload"] = encodedPayload,
            ["signature"] = Base64Url.EncodeToString(signature)
        }.ToJsonString();
    }

    /// <summary>
    /// The binding an ACME account must carry when its certificate authority keeps signups gated: an HMAC over the account's own public key, keyed by the secret the authority hands out. Without it the authority refuses the account.
    /// </summary>
    public static JsonObject ExternalAccountBinding(ECDsa key, string keyId, byte[] macKey, string url)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(macKey);

        var header = new JsonObject
        {
            ["alg"] = "HS256",
            ["kid"] = keyId,
            ["url"] = url
        };

        var encodedHeader = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(header.ToJsonString()));
        // The MAC covers this account's own JWK, so the binding is valid only alongside the same
        // key that signs the outer request.
        var encodedPayload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Jwk(key).ToJsonString()));

        // The signing input has the same header.payload form as the outer JWS. The result is a
        // 32-byte HMAC tag.
        var signature = HMACSHA256.HashData(macKey, Encoding.ASCII.GetBytes(encodedHeader + "." + encodedPayload));

        return new JsonObject
        {
            ["protected"] = encodedHeader,
            ["payload"] = encodedPayload,
            ["signature"] = Base64Url.EncodeToString(signature)
        };
    }
}
