using System.Collections.Concurrent;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Fenvodor.Apim;

/// <summary>
/// The verification keys behind the enabled issuers' discovery documents: one `ConfigurationManager` per issuer, built
/// lazily from the shared `oidc-issuers` client so a route's first request discovers only its own issuer, while
/// concurrent requests share one retrieval and every later one reads the cached key set.
/// </summary>
public sealed class OidcIssuers
{
    /// <summary>The named `HttpClient` the `oidc.httpTimeoutSeconds` knob configures; both gateways register it.</summary>
    public const string HttpClientName = "oidc-issuers";

    private const string DiscoveryPath = "/.well-known/openid-configuration";

    private readonly IHttpClientFactory _httpClients;
    /// <summary>
    /// Keyed by the issuer string as given, ordinally: the same issuer written with and without a
    /// trailing slash gets two managers, each caching the same document.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConfigurationManager<OpenIdConnectConfiguration>> _issuers =
        new(StringComparer.Ordinal);

    /// <summary>Builds the set over the shared `oidc-issuers` client factory.</summary>
    public OidcIssuers(IHttpClientFactory httpClients)
        => _httpClients = httpClients;

    /// <summary>
    /// The issuer's current signing keys, retrieving and caching its discovery document once per refresh interval -
    /// only a failed retrieval fails the call.
    /// </summary>
    public async Task<IList<SecurityKey>> KeysAsync(string issuer, CancellationToken cancellationToken)
    {
        var configuration = await ManagerOf(issuer).GetConfigurationAsync(cancellationToken);
        var signingKeys = configuration.SigningKeys;

        // Materialised rather than returning the cached manager's collection, which is the manager's own, mutable
        // state - a caller holding it would see its keys change under it at the next retrieval.
        var keys = new List<SecurityKey>(signingKeys.Count);
        keys.AddRange(signingKeys);

        return keys;
    }

    /// <summary>
    /// Marks the issuer's key set stale, so the next key read retrieves its discovery document even inside the manager's
    /// refresh interval - a token carrying a key the cached set does not hold may announce a rotation the cached
    /// document predates, and the client's retry reads the rotated document.
    /// </summary>
    public void RequestRefresh(string issuer)
        => ManagerOf(issuer).RequestRefresh();

    /// <summary>
    /// GetOrAdd may run the factory more than once under contention, but only one manager is stored
    /// and used for the issuer.
    /// </summary>
    private ConfigurationManager<OpenIdConnectConfiguration> ManagerOf(string issuer)
        => _issuers.GetOrAdd(issuer, key =>
        {
            // The discovery document sits at a well-known path directly under the issuer; requiring HTTPS mirrors
            // OpenID Connect's own requirement.
            var metadataAddress = key.TrimEnd('/') + DiscoveryPath;
            // One client per issuer, held by its manager for as long as this set lives.
            var httpClient = _httpClients.CreateClient(HttpClientName);
            // With HTTPS required, an issuer configured over plain HTTP never yields keys; its
            // retrieval fails on every call.
            var documents = new HttpDocumentRetriever(httpClient) { RequireHttps = true };

            return new ConfigurationManager<OpenIdConnectConfiguration>(
                metadataAddress,
                new OpenIdConnectConfigurationRetriever(),
                documents);
        });
}
