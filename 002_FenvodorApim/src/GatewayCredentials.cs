using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
///     Where each credential a subscription could present travels, and how it is taken back off a
///     request that is about to leave the host.
/// </summary>
public static class GatewayCredentials
{
    private const string DefaultKeyHeader = "X-Api-Key";
    private const string DefaultKeyParameter = "x-api-key";

    /// <summary>The header a subscription type's credential travels in, when it travels in a header.</summary>
    /// <param name="subscriptionType">The subscription type.</param>
    /// <returns>The header name, or null for a type that does not travel in a header.</returns>
    public static string? HeaderOf(string subscriptionType) => subscriptionType switch
    {
        "apikey" => DefaultKeyHeader,
        "basic" or "oidc" => HeaderNames.Authorization,
        _ => null
    };

    /// <summary>
    ///     Whether a header carries a credential the request presented. A header the subscription adds is
    ///     its own and carries none.
    /// </summary>
    /// <param name="header">The header.</param>
    /// <param name="subscription">The subscription.</param>
    /// <returns>True when the header carries a presented credential.</returns>
    public static bool CarriesCredential(string header, SubscriptionEntry subscription)
    {
        ArgumentNullException.ThrowIfNull(subscription);

        // Checked first: a header the subscription adds never counts as presented, even when it is
        // Authorization.
        if (AddedBy(subscription, header))
        {
            return false;
        }

        // X-Api-Key counts whatever the type; Authorization counts only for types that travel in a
        // header (apikey, basic, oidc).
        return string.Equals(header, DefaultKeyHeader, StringComparison.OrdinalIgnoreCase)
               || (string.Equals(header, HeaderNames.Authorization, StringComparison.OrdinalIgnoreCase)
                   && HeaderOf(subscription.Type) is not null);
    }

    /// <summary>
    ///     Takes the matched subscription's credential back off a request, wherever it travelled, so only
    ///     the header and value added in its place reach the service. A header or value the subscription
    ///     added is its own and stays.
    /// </summary>
    /// <param name="request">The request about to be forwarded.</param>
    /// <param name="subscription">The subscription matched for it.</param>
    /// <param name="forwardsAuthorization">
    ///     Whether the request's own <c>Authorization</c> is carried to the service rather than removed.
    /// </param>
    public static void RemoveFrom(HttpRequest request, SubscriptionEntry subscription, bool forwardsAuthorization)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(subscription);

        if (!forwardsAuthorization)
        {
            // When Authorization is forwarded it stays even if it carried the credential.
            Remove(request, HeaderNames.Authorization, subscription);
        }

        // X-Api-Key goes for every subscription type unless the subscription adds it itself.
        Remove(request, DefaultKeyHeader, subscription);

        if (request.QueryString.HasValue)
        {
            // The query parameter goes regardless of type or added headers: "?a=1&X-Api-Key=k&b"
            // becomes "?a=1&b", and "?x-api-key=k" leaves no query at all.
            var query = QueryWithout(request.QueryString, DefaultKeyParameter);
            request.QueryString = query.Length == 0 ? QueryString.Empty : new QueryString($"?{query}");
        }
    }

    /// <summary>
    ///     The same query with its value for one parameter removed, the rest kept in order and as sent.
    /// </summary>
    /// <param name="query">The request's query string, leading <c>?</c> included.</param>
    /// <param name="parameter">The parameter's name, compared ignoring case.</param>
    /// <returns>The remaining query, without the leading <c>?</c>.</returns>
    public static string QueryWithout(QueryString query, string parameter)
    {
        // Value starts with '?', which [1..] drops; an empty query splits into one empty pair and
        // returns empty.
        var pairs = (query.HasValue ? query.Value![1..] : string.Empty).Split('&');
        if (pairs.Length == 1 && pairs[0].Length == 0)
        {
            return string.Empty;
        }

        // Remaining pairs are kept as sent, empty ones from "&&" included; only names are decoded,
        // for comparison.
        return string.Join('&', pairs.Where(pair =>
            !string.Equals(NameOf(pair), parameter, StringComparison.OrdinalIgnoreCase)));
    }

    private static void Remove(HttpRequest request, string header, SubscriptionEntry subscription)
    {
        if (!AddedBy(subscription, header))
        {
            request.Headers.Remove(header);
        }
    }

    private static bool AddedBy(SubscriptionEntry subscription, string header) =>
        subscription.AdditionalHeaders.Keys.Any(name => string.Equals(name, header, StringComparison.OrdinalIgnoreCase));

    private static string NameOf(string pair)
    {
        var name = pair.Split('=', 2)[0];

        // '+' becomes a space before percent-decoding, so "x%2Dapi%2Dkey" matches the parameter as
        // well as "X-API-KEY".
        return Uri.UnescapeDataString(name.Replace('+', ' '));
    }
}
