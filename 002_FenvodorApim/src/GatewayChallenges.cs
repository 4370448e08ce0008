using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
///     The <c>WWW-Authenticate</c> a refused call is answered with: a challenge of each kind the version
///     would accept, so the client learns which credential to try rather than being left to guess.
/// </summary>
public static class GatewayChallenges
{
    /// <summary>Writes the scheme of each subscription the version would have accepted.</summary>
    /// <param name="response">The answer to the refused call.</param>
    /// <param name="target">The API and version the call was headed for.</param>
    /// <param name="opening">The subscriptions the version listed for that entrance.</param>
    public static void Set(HttpResponse response, ServedApi target, System.Collections.Generic.IEnumerable<SubscriptionEntry> opening)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(opening);

        // Types compare ordinally, so a type spelled in another case earns no challenge.
        var accepted = opening.Select(subscription => subscription.Type).ToHashSet(StringComparer.Ordinal);

        // Fixed order Basic, Bearer, ApiKey; apikey and queryparameter share the one ApiKey
        // challenge, and schemes not accepted become null.
        var challenges = new[]
        {
            accepted.Contains("basic") ? $"Basic realm=\"{target.QualifiedName}\"" : null,
            accepted.Contains("oidc") ? "Bearer" : null,
            accepted.Contains("apikey") || accepted.Contains("queryparameter")
                ? "ApiKey"
                : null
        };
        // Nulls are dropped, so only accepted schemes are offered.
        response.Headers.WWWAuthenticate = challenges.OfType<string>().ToArray();
    }
}
