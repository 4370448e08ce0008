namespace Fenvodor.Apim;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

/// <summary>
/// OAuth tokens the gateway fetches for its upstreams from their token endpoints. A token is
/// held per cache key, renewed shortly before it runs out, and fetched once at a time however
/// many requests ask for it at once.
/// </summary>
public sealed class UpstreamTokens
{
    public const string ClientName = "fenvodor-upstream-tokens";

    // Renewal starts this far before the token endpoint's own answer runs out, so that what
    // remains covers the upstream call made with it.
    static readonly TimeSpan s_renewBefore = TimeSpan.FromSeconds(30);

    readonly ConcurrentDictionary<string, CachedToken> _tokens;
    readonly TokenEndpointClients _clients;
    TimeProvider _time;

    public UpstreamTokens(IHttpClientFactory clients, TimeProvider time, UpstreamGuard guard)
    {
        _time = time;
        _tokens = new ConcurrentDictionary<string, CachedToken>(StringComparer.Ordinal);
        _clients = new TokenEndpointClients(clients, _time, guard);
    }

    /// <summary>
    /// The access token for a cache key. The first request for it fetches one, and the rest
    /// share that fetch. A cached one fetched for another <paramref name="grant"/>, failed or
    /// due for renewal is fetched anew.
    /// </summary>
    public async Task<string> GetAsync(string cacheKey, TokenGrant grant)
    {
        // A fetch that has not finished yet never counts as expired, so requests that arrive while
        // it runs await that same fetch instead of starting their own.
        var cached = _tokens.GetValueOrDefault(cacheKey);

        if (cached is null || cached.Grant != grant || Expired(cached.Token.Value))
        {
            var fresh = new CachedToken(grant, new Lazy<Task<Token>>(() => FetchAsync(grant)));
            // The entry is replaced only if it is still the one read above. If another request
            // swapped it first, that entry is kept and awaited, and the Lazy here is dropped
            // before it ever starts a fetch. When nothing was cached, the add wins or a concurrent
            // add is kept.
            cached = _tokens.AddOrUpdate(cacheKey, fresh, (_, current) => ReferenceEquals(current, cached) ? fresh : current);
        }

        var token = await cached.Token.Value;
        return token.AccessToken;
    }

    /// <summary>
    /// Fetches a token again, after the upstream refused the one at hand, and falls back to
    /// the cached one when a request renewed it first. <c>null</c> when nothing is cached to
    /// renew.
    /// </summary>
    public async Task<string?> RenewAsync(string cacheKey, string rejected)
    {
        var cached = _tokens.GetValueOrDefault(cacheKey);

        if (cached is null)
            return null;

        // Only the token the upstream refused is fetched anew; one another request renewed
        // meanwhile is used as it is.
        if (cached.Token.Value.IsCompletedSuccessfully
            && cached.Token.Value.Result.AccessToken == rejected)
        {
            var fresh = new CachedToken(cached.Grant, new Lazy<Task<Token>>(() => FetchAsync(cached.Grant)));
            cached = _tokens.AddOrUpdate(cacheKey, fresh, (_, current) => ReferenceEquals(current, cached) ? fresh : current);
        }

        var token = await cached.Token.Value;
        return token.AccessToken;
    }

    /// <summary>
    /// A failed fetch counts as expired, so the next request tries again rather than rethrowing the
    /// cached error forever.
    /// </summary>
    bool Expired(Task<Token> token)
        => token.IsCompleted && (!token.IsCompletedSuccessfully || _time.GetUtcNow() >= token.Result.RenewAt);

    async Task<Token> FetchAsync(TokenGrant grant)
    {
        using var form = new StringContent(grant.FormAt(_time.GetUtcNow()), Encoding.UTF8, "application/x-www-form-urlencoded");
        using var request = new HttpRequestMessage(HttpMethod.Post, grant.Endpoint) { Content = form };

        if (grant.Basic is { } identity)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", identity);

        var http = _clients.For(grant.Tls);

        using var response = await http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"The token endpoint '{grant.Endpoint}' refused the gateway's {grant.Credential} with status {(int)response.StatusCode}. {grant.Advice}",
                null, response.StatusCode);

        var noToken = $"The token endpoint '{grant.Endpoint}' returned no access token. Check that it grants tokens for the {grant.Name} grant.";
        // A body that is not JSON raises the same "no access token" error as JSON without one.
        using var answer = await ReadJsonAsync(response, noToken);

        var root = answer.RootElement;

        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("access_token", out var token) || token.ValueKind != JsonValueKind.String)
            throw new HttpRequestException(noToken);

        var now = _time.GetUtcNow();
        // For example, expires_in 3600 gives a renewal time 3,570 seconds from now. A missing or
        // non-integer expires_in, or one of 30 seconds or less, makes the token due at once, so
        // every later request fetches again.
        var renew = root.TryGetProperty("expires_in", out var lifetime) && lifetime.ValueKind == JsonValueKind.Number && lifetime.TryGetInt64(out var seconds)
            ? now + TimeSpan.FromSeconds(seconds) - s_renewBefore
            : now;

        return new Token(token.GetString()!, renew);
    }

    static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, string refusal)
    {
        try
        {
            await using var body = await response.Content.ReadAsStreamAsync();
            return await JsonDocument.ParseAsync(body);
        }
        catch (JsonException e)
        {
            throw new HttpRequestException(refusal, e);
        }
    }

    sealed record Token(string AccessToken, DateTimeOffset RenewAt);

    sealed record CachedToken(TokenGrant Grant, Lazy<Task<Token>> Token);
}
