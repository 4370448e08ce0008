using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Fenvodor.Contracts;

namespace Fenvodor.Acme;

/// <summary>
/// The ACME v2 operations the certifier needs, between one account key and one certificate
/// authority: the directory and the nonce bank it carries, the account, and the order it mints
/// certificates under.
/// </summary>
public sealed class AcmeClient : IDisposable
{
    /// <summary>
    /// Only the version before the first '+' is sent, so "2.0.1+build" becomes "2.0.1".
    /// </summary>
    private static readonly ProductInfoHeaderValue s_userAgent = new("Fenvodor", FenvodorVersion.Product.Split('+')[0]);

    private const string JoseJson = "application/jose+json";

    private HttpClient _http;
    private Uri _directoryAddress;
    private ECDsa _key;

    private AcmeDirectory? _directory;
    /// <summary>
    /// At most one nonce is held; NonceAsync takes it with Interlocked.Exchange so it is used once.
    /// </summary>
    private string? _nonce;

    public AcmeClient(HttpClient http, Uri directory, ECDsa key, string? accountUrl)
    {
        _http = http;
        _directoryAddress = directory;
        _key = key;
        AccountUrl = accountUrl;
    }

    /// <summary>
    /// The account's address, once it has one: every signed request after the registration
    /// names the account by it. Null on a client made for an account that does not exist yet.
    /// </summary>
    public string? AccountUrl { get; private set; }

    /// <summary>
    /// The directory address the client was built against.
    /// </summary>
    public Uri Directory => _directoryAddress;

    /// <summary>
    /// The <c>key-authorization</c> a challenge is answered with, built from the account key
    /// this client holds.
    /// </summary>
    public string KeyAuthorization(string token) => AcmeJws.KeyAuthorization(token, _key);

    /// <summary>
    /// Only the key is disposed; the HttpClient passed in stays with the caller.
    /// </summary>
    public void Dispose() => _key.Dispose();

    /// <summary>
    /// The directory document, read once and then remembered.
    /// </summary>
    public async Task<AcmeDirectory> DirectoryAsync(CancellationToken cancellationToken) =>
        _directory ?? await ReadDirectoryAsync(cancellationToken);

    /// <summary>
    /// Fetches the directory document unconditionally and remembers it.
    /// </summary>
    public async Task<AcmeDirectory> ReadDirectoryAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, _directoryAddress), cancellationToken);

        var document = await ReadAsync(response, cancellationToken)
                       ?? throw Unreadable("directory");

        // Replaces any directory remembered earlier, so later operations use the new addresses.
        return _directory = AcmeDirectory.Read(document, _directoryAddress);
    }

    /// <summary>
    /// Registers the account, or finds the one that this key already has.
    /// <para/>
    /// The External Account Binding is sent only when the caller gives one.
    /// </summary>
    public async Task<string> NewAccountAsync(
        string? contact,
        (string Identifier, byte[] HmacKey)? binding,
        bool onlyReturnExisting,
        CancellationToken cancellationToken)
    {
        var operations = await DirectoryAsync(cancellationToken);

        // The binding is signed over this client's account key and the newAccount address, so it
        // is valid only for this pair.
        var external = binding is { } given
            ? AcmeJws.ExternalAccountBinding(_key, given.Identifier, given.HmacKey, operations.NewAccount)
            : null;

        return await RegisterAsync(operations, contact, external, onlyReturnExisting, cancellationToken);
    }

    /// <summary>
    /// Registers an account whose external account binding the caller built itself.
    /// </summary>
    public async Task<string> NewBoundAccountAsync(string? contact, JsonObject binding, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(binding);

        var operations = await DirectoryAsync(cancellationToken);

        return await RegisterAsync(operations, contact, binding, false, cancellationToken);
    }

    private async Task<string> RegisterAsync(
        AcmeDirectory operations,
        string? contact,
        JsonObject? binding,
        bool onlyReturnExisting,
        CancellationToken cancellationToken)
    {
        var payload = new JsonObject { ["termsOfServiceAgreed"] = true };

        if (onlyReturnExisting)
        {
            payload["onlyReturnExisting"] = true;
        }

        if (contact is { Length: > 0 })
        {
            // One contact only, as a mailto address.
            payload["contact"] = new JsonArray("mailto:" + contact);
        }

        if (binding is not null)
        {
            payload["externalAccountBinding"] = binding;
        }

        // The registration is sent without an account address; the address comes from its reply.
        AccountUrl = null;

        using var response = await PostAsync(operations.NewAccount, payload, cancellationToken);

        // The address comes from the Location header, whether the account is new or an existing
        // one is returned.
        return AccountUrl = response.Headers.Location?.ToString()
               ?? throw new AcmeException($"The certificate authority at {_directoryAddress.Host} registered the account without giving its address.");
    }

    /// <summary>
    /// Places an order for the named hosts — one certificate covering them all. The order's
    /// authorizations are what the caller has to validate, and its finalize address is
    /// where the signing request goes once they are discharged.
    /// <para/>
    /// <paramref name="replaces"/> is the ARI certificate identifier of the certificate this
    /// order replaces (RFC 9773 §5), sent only when given.
    /// </summary>
    public async Task<AcmeOrder> NewOrderAsync(IReadOnlyList<string> names, string? replaces, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(names);

        var operations = await DirectoryAsync(cancellationToken);

        var payload = new JsonObject
        {
            ["identifiers"] = new JsonArray(
                names.Select(name => new JsonObject { ["type"] = "dns", ["value"] = name }).ToArray()),
        };

        if (replaces is not null)
        {
            payload["replaces"] = replaces;
        }

        using var response = await PostAsync(operations.NewOrder, payload, cancellationToken);

        // The order body does not carry its own address, so the Location header is passed to
        // AcmeOrder.Read.
        var url = response.Headers.Location?.ToString()
                  ?? throw new AcmeException($"The certificate authority at {_directoryAddress.Host} placed the order without giving its address.");

        return AcmeOrder.Read(await ReadAsync(response, cancellationToken) ?? throw Unreadable("order"), url);
    }

    /// <summary>
    /// The order as the authority currently holds it — what the certifier polls while a
    /// finalize or the issuance behind it is still running.
    /// </summary>
    public async Task<AcmeOrder> OrderAsync(string url, CancellationToken cancellationToken)
    {
        // A null payload makes this a read, the POST-as-GET of RFC 8555 §6.3.
        using var response = await PostAsync(url, null, cancellationToken);

        return AcmeOrder.Read(await ReadAsync(response, cancellationToken) ?? throw Unreadable("order"), url);
    }

    /// <summary>
    /// One authorization as the authority currently holds it: the name it concerns, its
    /// state, and the challenges the authority will accept for it.
    /// </summary>
    public async Task<AcmeAuthorization> AuthorizationAsync(string url, CancellationToken cancellationToken)
    {
        using var response = await PostAsync(url, null, cancellationToken);

        return AcmeAuthorization.Read(await ReadAsync(response, cancellationToken) ?? throw Unreadable("authorization"), url);
    }

    /// <summary>
    /// Tells the authority the challenge is ready to be checked. RFC 8555 §7.5.1: the empty
    /// object.
    /// </summary>
    public async Task RespondAsync(string url, CancellationToken cancellationToken)
    {
        // The empty object, not a null payload, is what turns this from a read of the challenge
        // into a request to validate it.
        using var response = await PostAsync(url, new JsonObject(), cancellationToken);
    }

    /// <summary>
    /// Sends the completed certificate signing request. The authority answers with the order
    /// it has and the caller polls on from there while the order is still "processing".
    /// </summary>
    public async Task<AcmeOrder> FinalizeAsync(AcmeOrder order, byte[] request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(order);

        var payload = new JsonObject { ["csr"] = Base64Url.EncodeToString(request) };

        using var response = await PostAsync(order.Finalize, payload, cancellationToken);

        // The finalize reply is read under the order's own address, not under any Location it
        // gives.
        return AcmeOrder.Read(await ReadAsync(response, cancellationToken) ?? throw Unreadable("order"), order.Url);
    }

    /// <summary>
    /// The certificate chain for a valid order, as PEM text. RFC 8555 §7.4.2: asked for as
    /// <c>application/pem-certificate-chain</c>.
    /// </summary>
    public async Task<string> CertificateAsync(string url, CancellationToken cancellationToken)
    {
        using var response = await PostAsync(url, null, cancellationToken, "application/pem-certificate-chain");

        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <summary>
    /// Revokes the certificate with this account's key (RFC 8555 §7.6). Returns false when
    /// the authority publishes no revocation endpoint.
    /// </summary>
    public async Task<bool> RevokeAsync(byte[] certificate, CancellationToken cancellationToken)
    {
        var directory = await DirectoryAsync(cancellationToken);

        // No request is sent when the directory names no revocation endpoint.
        if (directory.RevokeCert is not { } url)
        {
            return false;
        }

        // The reply body is not read; a refusal has already thrown in SendAsync.
        using var response = await PostAsync(url, new JsonObject { ["certificate"] = Base64Url.EncodeToString(certificate) }, cancellationToken);

        return true;
    }

    /// <summary>
    /// The renewal window a certificate authority suggests for a certificate (RFC 9773
    /// §4.2), read unauthenticated from the endpoint the directory names. Null when the
    /// authority publishes no endpoint or the reply holds no readable window.
    /// </summary>
    public async Task<AcmeRenewalWindow?> RenewalInfoAsync(string certificateId, CancellationToken cancellationToken)
    {
        var directory = await DirectoryAsync(cancellationToken);

        if (directory.RenewalInfo is not { } root)
        {
            return null;
        }

        // Trimming avoids a double slash: a root ending in "/renewalInfo/" gives
        // ".../renewalInfo/" plus the identifier.
        var address = root.TrimEnd('/') + "/" + certificateId;

        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, address), cancellationToken);

        var document = await ReadAsync(response, cancellationToken);
        var window = document?["suggestedWindow"];

        // Both ends must parse; a window with only a start or only an end yields null.
        return Time(window, "start") is { } start && Time(window, "end") is { } end
            ? new AcmeRenewalWindow(start, end)
            : null;
    }

    private async Task<HttpResponseMessage> PostAsync(string url, JsonNode? payload, CancellationToken cancellationToken, string accept = "application/json")
    {
        // A nonce the authority no longer recognises is the one failure with a defined
        // recovery, and RFC 8555 §6.5 names it: retry once with a fresh nonce. Everything else
        // concerns the request itself and would fail again identically.
        for (var attempt = 0; ; attempt++)
        {
            var nonce = await NonceAsync(cancellationToken);

            // The nonce sits in the signed header, so each attempt is signed afresh.
            var body = AcmeJws.Sign(_key, url, nonce, AccountUrl, payload);

            // A new message is built on every attempt because SendAsync disposes the one it is
            // given.
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(JoseJson);
            request.Headers.Accept.ParseAdd(accept);

            try
            {
                return await SendAsync(request, cancellationToken);
            }
            catch (AcmeException exception) when (exception.BadNonce && attempt == 0)
            {
            }
        }
    }

    private async Task<string> NonceAsync(CancellationToken cancellationToken)
    {
        // A nonce remembered from an earlier reply is used first; only without one is a fresh
        // one asked for.
        if (Interlocked.Exchange(ref _nonce, null) is { } held)
        {
            return held;
        }

        var operations = await DirectoryAsync(cancellationToken);

        // The HEAD response's Replay-Nonce is stored in _nonce by SendAsync and taken out again
        // just below.
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Head, operations.NewNonce), cancellationToken);

        // The request cannot be signed without a nonce, so its absence is named rather than
        // signed with a blank.
        return Interlocked.Exchange(ref _nonce, null)
               ?? throw new AcmeException($"The certificate authority at {_directoryAddress.Host} gave no nonce, so no request to it can be signed.");
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The request is disposed however the send ends.
        using (request)
        {
            request.Headers.UserAgent.Add(s_userAgent);

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException exception)
            {
                throw new AcmeException($"The certificate authority at {_directoryAddress.Host} could not be reached: {exception.Message}", exception);
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw new AcmeException(
                    string.Create(CultureInfo.InvariantCulture, $"The certificate authority at {_directoryAddress.Host} did not respond within {_http.Timeout.TotalSeconds:0} s."),
                    exception);
            }

            // Every response carries a fresh nonce; remembering the first one a response offers is
            // what lets the next signed request go out without the extra round trip.
            if (response.Headers.TryGetValues("Replay-Nonce", out var nonces) && nonces.FirstOrDefault() is { Length: > 0 } nonce)
            {
                _nonce = nonce;
            }

            if (response.IsSuccessStatusCode)
            {
                return response;
            }

            // Disposed only on failure; on success the caller owns and disposes the response.
            using (response)
            {
                // RFC 8555 §6.7: the problem document names what went wrong.
                var document = AcmeJson.Parse(await response.Content.ReadAsStringAsync(cancellationToken));

                var detail = AcmeJson.Text(document, "detail");
                throw new AcmeException(
                    detail is not null
                        ? $"The certificate authority at {_directoryAddress.Host} refused the request: {detail}"
                        : string.Create(CultureInfo.InvariantCulture, $"The certificate authority at {_directoryAddress.Host} returned {(int)response.StatusCode}."),
                    AcmeJson.Text(document, "type"),
                    (int)response.StatusCode)
                {
                    RetryAt = RetryAt(response),
                };
            }
        }
    }

    /// <summary>
    /// When the authority asked to be retried, whichever form the header took — an
    /// RFC 7231 §7.1.3 date or a seconds count measured from the reply's date, or from now
    /// when the reply has none: null when the header is absent or in neither form.
    /// </summary>
    private static DateTimeOffset? RetryAt(HttpResponseMessage response) =>
        response.Headers.RetryAfter is not { } retry ? null
        : retry.Date is { } at ? at
        : retry.Delta is { } after ? (response.Headers.Date ?? DateTimeOffset.UtcNow) + after
        : null;

    private static async Task<JsonObject?> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken) =>
        AcmeJson.Parse(await response.Content.ReadAsStringAsync(cancellationToken));

    private AcmeException Unreadable(string what) =>
        new($"The certificate authority at {_directoryAddress.Host} sent a {what} the platform cannot read.");

    /// <summary>
    /// A timestamp without an offset is read as UTC.
    /// </summary>
    private static DateTimeOffset? Time(JsonNode? node, string name) =>
        AcmeJson.Text(node, name) is { } text && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : null;
}
