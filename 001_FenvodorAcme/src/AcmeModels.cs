using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Fenvodor.Acme;

/// <summary>
/// The directory an ACME certificate authority publishes at its own root, per RFC 8555 §7.1.1: the URL of each endpoint the protocol defines, so a client is configured with the authority's address once and discovers the rest.
/// </summary>
public sealed record AcmeDirectory(
    /// <summary>
    /// Where a fresh replay-nonce comes from.
    /// </summary>
    string NewNonce,
    /// <summary>Where an account is created, and where an existing key is matched back to its account.</summary>
    string NewAccount,
    /// <summary>Where a certificate is ordered.</summary>
    string NewOrder,
    /// <summary>
    /// Where the renewal window the authority suggests is asked for — ARI, RFC 9773. Absent where the authority publishes none.
    /// </summary>
    string? RenewalInfo,
    /// <summary>Whether an account must be registered with an external account binding — a gated authority, which only issues to accounts a commercial arrangement has registered. A plain account is then refused outright.</summary>
    bool ExternalAccountRequired,
    /// <summary>The authority's current terms of service, when it publishes any.</summary>
    string? TermsOfService,
    /// <summary>The names the authority recognizes as its own in CAA records.</summary>
    IReadOnlyList<string> CaaIdentities,
    /// <summary>
    /// Where a previously-issued certificate is revoked; absent where the authority publishes none.
    /// </summary>
    string? RevokeCert = null)
{
    internal static AcmeDirectory Read(JsonObject json, Uri address)
    {
        string Required(string name)
        {
            // Only these three endpoints are mandatory. Any other missing member leaves its
            // property null rather than rejecting the directory.
            return AcmeJson.Text(json, name) ?? throw new AcmeException($"The certificate authority at {address.Host} lists no '{name}' in its directory, so the platform cannot order from it.");
        }

        // meta may be absent, in which case every value read from it falls back to null, false or
        // an empty list.
        var meta = json["meta"] as JsonObject;
        var newNonce = Required("newNonce");
        var newAccount = Required("newAccount");
        var newOrder = Required("newOrder");
        var renewalInfo = AcmeJson.Text(json, "renewalInfo");
        // Only a JSON true counts as required. A missing meta, a missing member, false, or a
        // string value all leave this false.
        var externalAccountRequired = meta?["externalAccountRequired"] is JsonValue { } external && external.TryGetValue(out bool required) && required;
        var termsOfService = AcmeJson.Text(meta, "termsOfService");

        var caaIdentities = new List<string>();

        // Entries that are not strings are dropped without an error. A missing or non-array
        // caaIdentities gives an empty list.
        caaIdentities.AddRange(((meta?["caaIdentities"] as JsonArray) ?? []).Select(node => node is JsonValue { } value && value.TryGetValue(out string? identity) ? identity : null).OfType<string>());

        // revokeCert is read from the top level of the directory, beside the other endpoints, not
        // from meta.
        return new AcmeDirectory(newNonce, newAccount, newOrder, renewalInfo, externalAccountRequired, termsOfService, caaIdentities.AsReadOnly(), AcmeJson.Text(json, "revokeCert"));
    }
}

/// <summary>
/// An ACME order, per RFC 8555 §7.1.6 — the unit a certificate is issued against. <see cref="Status"/> walks pending → ready → processing → valid, and the certificate is only present once <see cref="Certificate"/> carries a URL from it.
/// </summary>
public sealed record AcmeOrder(
    /// <summary>Where this order is polled and finalized. The authority names it in the Location header of the response that created the order, so it cannot be written down in advance.</summary>
    string Url,
    /// <summary>The order's standing: pending while being validated, ready once every name is proven and finalizable, processing while the authority issues, valid when <see cref="Certificate"/> can be downloaded, invalid once an authorization fails.</summary>
    string Status,
    /// <summary>The authorization URL for each name; the challenges prove control of them.</summary>
    string[] Authorizations,
    /// <summary>Where the CSR is submitted once every authorization is valid. Empty when the order names no finalize URL.</summary>
    string Finalize,
    /// <summary>Where the issued certificate chain is downloaded from; absent until the authority has actually issued.</summary>
    string? Certificate,
    /// <summary>Why the authority could not validate, where the order failed.</summary>
    string? Error)
{
    internal static AcmeOrder Read(JsonObject json, string url)
    {
        // Missing status and finalize become empty strings, not null. Callers comparing status
        // therefore never see null. Authorization entries that are not strings are skipped.
        return new AcmeOrder(
            url,
            AcmeJson.Text(json, "status") ?? string.Empty,
            (json["authorizations"] as JsonArray ?? [])
                .Select(node => node is JsonValue { } value && value.TryGetValue(out string? auth) ? auth : null)
                .OfType<string>()
                .ToArray(),
            AcmeJson.Text(json, "finalize") ?? string.Empty,
            AcmeJson.Text(json, "certificate"),
            AcmeJson.Text(json["error"], "detail"));
    }
}

/// <summary>
/// An authorization (RFC 8555 §7.1.4): the proof one name has to clear before a certificate for it can be issued — which name, whether a wildcard is being asked for, and the challenges the name can be proven by.
/// </summary>
public sealed record AcmeAuthorization(
    /// <summary>Where this authorization is polled; named in the order, so it cannot be derived from it.</summary>
    string Url,
    /// <summary>pending, valid, invalid, deactivated or expired.</summary>
    string Status,
    /// <summary>The name being proven. For a wildcard the authority gives the bare name here and sets <see cref="Wildcard"/>.</summary>
    string Name,
    /// <summary>Whether the authorization is for a wildcard name.</summary>
    bool Wildcard,
    /// <summary>The proofs the authority will accept for the name.</summary>
    AcmeChallengeOffer[] Challenges)
{
    /// <summary>
    /// The challenge of a given type per RFC 8555 §8 — http-01 or dns-01 — or null where no such challenge was offered.
    /// </summary>
    public AcmeChallengeOffer? Offer(string type)
    {
        // If the authority lists two challenges of the same type, the first one listed wins.
        return Challenges.FirstOrDefault(challenge => challenge.Type == type);
    }

    /// <summary>
    /// The first challenge the authority has marked valid, or null where it has confirmed none.
    /// </summary>
    public AcmeChallengeOffer? Validated => Challenges.FirstOrDefault(challenge => challenge.Status == "valid");

    /// <summary>
    /// The first error reported on any of the challenges, or null where none carries one.
    /// </summary>
    public string? Error => Challenges.Select(challenge => challenge.Error).FirstOrDefault(error => error is not null);

    internal static AcmeAuthorization Read(JsonObject json, string url)
    {
        // A missing identifier gives an empty Name. Wildcard is set only by a JSON true. Challenge
        // entries that are not objects are skipped rather than failing the whole read.
        return new AcmeAuthorization(
            url,
            AcmeJson.Text(json, "status") ?? string.Empty,
            AcmeJson.Text(json["identifier"], "value") ?? string.Empty,
            json["wildcard"] is JsonValue { } wildcard && wildcard.TryGetValue(out bool asked) && asked,
            (json["challenges"] as JsonArray ?? [])
                .OfType<JsonObject>()
                .Select(AcmeChallengeOffer.Read)
                .ToArray());
    }
}
