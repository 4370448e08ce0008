using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Fenvodor.Apim;

/// <summary>
/// The credentials a request presents: an API key in the header or the query, a Basic or Bearer
/// authorization, and the client certificate.
/// </summary>
internal sealed record PresentedCredentials(string? ApiKey, string? QueryKey, string? Basic, string? Bearer, X509Certificate2? Certificate)
{
    private const string BasicScheme = "Basic ";
    private const string BearerScheme = "Bearer ";

    public static PresentedCredentials Of(HttpRequest request)
    {
        // A missing header or query value reads as an empty string. Repeated values are joined
        // with commas, so two X-Api-Key headers give "a,b".
        string authorization = request.Headers[HeaderNames.Authorization].ToString();
        string header = request.Headers["X-Api-Key"].ToString();
        string query = request.Query["x-api-key"].ToString();

        string? basic = authorization.StartsWith(BasicScheme, StringComparison.OrdinalIgnoreCase)
            ? BasicPair(authorization[BasicScheme.Length..])
            : null;

        string? bearer = authorization.StartsWith(BearerScheme, StringComparison.OrdinalIgnoreCase)
            ? authorization[BearerScheme.Length..].Trim()
            : null;

        // Empty values become null, so callers test only for null. The header key and the query
        // key stay apart, so callers can tell where a key came from.
        return new PresentedCredentials(
            string.IsNullOrEmpty(header) ? null : header,
            string.IsNullOrEmpty(query) ? null : query,
            basic,
            string.IsNullOrEmpty(bearer) ? null : bearer,
            request.HttpContext.Connection.ClientCertificate);
    }

    /// <summary>The decoded user:password pair, or null when it is not valid Base64.</summary>
    private static string? BasicPair(string encoded)
    {
        try
        {
            // Only malformed Base64 fails here. Invalid UTF-8 bytes decode to replacement
            // characters instead of throwing.
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded.Trim()));
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
