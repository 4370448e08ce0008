using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Fenvodor.Apim;

/// <summary>
/// Renews the upstream token the transform asked an issuer for, when the upstream
/// refuses the one it was given.
///
/// The gateway's own cache cannot say a token is bad: it is honored until its
/// lifetime is used up. Only the upstream knows its credential has been revoked.
///
/// An upstream that refuses is one that heard us, so that is where the revocation
/// is answered. When no new token can be had, what comes back is the upstream's
/// refusal.
/// </summary>
public sealed class TokenRenewalHandler : DelegatingHandler
{
    private UpstreamTokens _tokens;
    private TokenCacheKey _cacheKey;
    private string _cluster;
    private ILogger<TokenRenewalHandler> _logger;
    private const string Bearer = "Bearer";

    public TokenRenewalHandler(UpstreamTokens tokens, TokenCacheKey cacheKey, string cluster, ILogger<TokenRenewalHandler> logger)
    {
        _tokens = tokens;
        _cacheKey = cacheKey;
        _cluster = cluster;
        _logger = logger;
    }

    /// <summary>
    /// Sends once. Only a refused Bearer token is renewed, and the request is retried once with the
    /// new token.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Only what we put there. A Basic credential has nothing of ours to renew.
        var sent = request.Headers.Authorization is { Scheme: Bearer, Parameter.Length: > 0 } header
            ? header.Parameter : null;

        // Only when they are the same host, scheme and port.
        var asked = request.RequestUri;

        // The first response is held until renewal succeeds, because it is the answer whenever
        // renewal cannot go ahead.
        var response = await base.SendAsync(request, cancellationToken);

        // Only a 401 that answers a Bearer token seen above is renewed. Any other status, or a
        // request without such a token, passes through unchanged.
        if (response.StatusCode != HttpStatusCode.Unauthorized || sent == null)
        {
            return response;
        }

        // An upstream that redirects the request answers from a host that never heard
        // our token and is not ours to send a credential to.
        if (asked is null || request.RequestUri is not { } now || now.Scheme != asked.Scheme
            || !string.Equals(now.Host, asked.Host, StringComparison.OrdinalIgnoreCase)
            || now.Port != asked.Port)
        {
            return response;
        }

        string renewed;

        try
        {
            renewed = await _tokens.RenewAsync(_cacheKey.ToString(), sent);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException)
        {
            // Only fetch failures and cancellation are absorbed here. Any other exception
            // propagates to the caller.
            _logger.LogWarning(error,
                "The upstream of {Cluster} refused the gateway's token, and no new token could be fetched. The next request fetches one again.",
                _cluster);

            return response;
        }

        // Without a new token, the upstream's refusal stands. A request with a body is not sent
        // again, because its content went out with the first send.
        if (renewed == null || request.Content != null)
        {
            return response;
        }

        // Once a retry is made, the refused response is never returned, so it is released here.
        response.Dispose();

        request.Headers.Authorization = new AuthenticationHeaderValue(Bearer, renewed);

        // There is a single retry. A second 401 reaches the caller as it is.
        var retried = await base.SendAsync(request, cancellationToken);

        return retried;
    }
}
