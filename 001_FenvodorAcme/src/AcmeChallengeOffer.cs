using System.Text.Json.Nodes;

namespace Fenvodor.Acme;

/// <summary>
/// One challenge of an authorization (RFC 8555 §8): its type, where it is answered, the token the
/// answer is built from, its status and the authority's error, if any.
/// </summary>
public sealed record AcmeChallengeOffer(string Type, string Url, string Token, string Status, string? Error)
{
    internal static AcmeChallengeOffer Read(JsonObject json) => new(
        AcmeJson.Text(json, "type") ?? string.Empty,
        AcmeJson.Text(json, "url") ?? string.Empty,
        AcmeJson.Text(json, "token") ?? string.Empty,
        AcmeJson.Text(json, "status") ?? string.Empty,
        AcmeJson.Text(json["error"], "detail"));
}

/// <summary>The window in which the authority suggests renewing a certificate (RFC 9773 §4.2).</summary>
public sealed record AcmeRenewalWindow(DateTimeOffset Start, DateTimeOffset End);
