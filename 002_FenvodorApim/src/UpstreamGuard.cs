using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Fenvodor.Apim;

/// <summary>
/// Keeps the gateway's own outbound traffic off the platform it runs on, by refusing an
/// address no sender's condition admits before a connection is made to one.
/// </summary>
public sealed class UpstreamGuard
{
    private IOptions<UpstreamGuardOptions> _options;
    private TimeProvider _time;
    private ILogger<UpstreamGuard> _logger;
    public const string TokenEndpoint = "the token endpoint of an API version";
    public const string OidcIssuer = "an OpenID Connect issuer of a subscription";
    public const string PlatformService = "a service of the platform itself";
    private static readonly TimeSpan s_warnEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// An address the guard always refuses, whatever the configuration says.
    /// </summary>
    private static readonly IPAddress s_cloudMetadata = IPAddress.Parse("fd00:ec2::254");
    /// <summary>
    /// Once this many throttle entries are held, Warn removes the ones older than s_warnEvery.
    /// </summary>
    private const int WarningsKept = 256;
    private readonly ProtectedAddresses _platform;
    private readonly ConcurrentDictionary<(string Client, string Host), DateTimeOffset> _warned;

    public UpstreamGuard(IOptions<UpstreamGuardOptions> options, TimeProvider time, ILogger<UpstreamGuard> logger)
    {
        _options = options;
        _time = time;
        _logger = logger;
        // The protected endpoints are read once, when the guard is built. A missing list means no
        // platform addresses are protected.
        _platform = new ProtectedAddresses(_options.Value.ProtectedEndpoints ?? [], _time, _logger, null);
        _warned = new ConcurrentDictionary<(string Client, string Host), DateTimeOffset>();
    }

    /// <param name="refuseLoopback">
    /// Refuses the loopback addresses as well. Otherwise they are admitted, because
    /// calling an API hosted on the same machine is a deployment shape the product is
    /// used in rather than a mistake the guard is there to stop.
    /// </param>
    public HttpMessageHandler Guarded(SocketsHttpHandler handler, string client, string[]? upstreamNetworks, bool refuseLoopback = false)
    {
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(client);

        // An empty network list is treated like null: no network restriction, only the fixed
        // refusals.
        return new GuardedHandler(this, handler, client, upstreamNetworks is { Length: > 0 } ? upstreamNetworks : null, refuseLoopback);
    }

    /// <summary>
    /// What keeps an upstream address off the network, or null where an upstream
    /// may live. The platform's own services are kept off everywhere; when upstream
    /// networks are given, an address outside them is refused.
    /// </summary>
    public static string RefusalOf(IPAddress address, int port, string[] networks, IReadOnlyCollection<ProtectedAddress> platform, bool refuseLoopback)
    {
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(platform);

        // Normalizing the address and taking out an embedded IPv4 address makes the checks below
        // judge the address actually reached, so an IPv6 spelling cannot get past an IPv4 refusal.
        var candidate = Reached(EntranceConnection.Normalized(address));

        foreach (var protectedAddress in platform)
        {
            if (!EntranceConnection.Normalized(protectedAddress.Address).Equals(candidate))
            {
                continue;
            }

            // A protected entry without a port refuses every port of its address.
            if (protectedAddress.Port is not { } portNumber || portNumber == port)
            {
                return PlatformService;
            }
        }

        if (candidate.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = candidate.GetAddressBytes();

            if (bytes[0] == 169 && bytes[1] == 254)
            {
                return "a link-local address";
            }

            if (bytes[0] == 0)
            {
                return "an unspecified address";
            }

            if (bytes[0] >= 224 && bytes[0] < 240)
            {
                return "a multicast address";
            }

            if (candidate.Equals(IPAddress.Broadcast))
            {
                return "a broadcast address";
            }
        }
        else
        {
            if (candidate.Equals(s_cloudMetadata))
            {
                return "a cloud's metadata service";
            }

            if (candidate.IsIPv6LinkLocal)
            {
                return "a link-local address";
            }

            if (candidate.Equals(IPAddress.IPv6Any))
            {
                return "an unspecified address";
            }

            if (candidate.IsIPv6Multicast)
            {
                return "a multicast address";
            }
        }

        // Loopback is checked after the fixed refusals and is admitted unless the caller or the
        // options ask for it to be refused.
        if (refuseLoopback && IPAddress.IsLoopback(candidate))
        {
            return "the loopback address";
        }

        // Without upstream networks, any address that passed the checks above is admitted.
        return networks is null || CallerNetworks.Admits(networks, candidate)
            ? null
            : "outside the gateway's upstream networks";
    }

    /// <summary>
    /// The addresses the connection can be opened to, and the reason it must not be
    /// opened at all when there isn't one.
    ///
    /// Names are resolved here, at the socket, because what a caller may reach and
    /// what a name currently points at are the same question asked at different times;
    /// a filter asking it at send time is the only one that stays true long enough.
    /// </summary>
    internal async ValueTask<IPAddress[]> AllowedAsync(string host, int port, string client, string[] networks, bool refuseLoopback, CancellationToken cancellationToken)
    {
        // An address literal skips DNS. DNS failures surface from GetHostAddressesAsync unchanged.
        var resolved = IPAddress.TryParse(host, out var literal) ? [literal] : await Dns.GetHostAddressesAsync(host, cancellationToken);
        // The platform's addresses are fetched for each connection, not kept from start.
        var platform = await _platform.CurrentAsync(cancellationToken);
        var allowed = new List<IPAddress>(resolved.Length);
        var refused = new List<string>();

        foreach (var address in resolved)
        {
            // Loopback is refused when either this client's flag or the global option asks for it.
            var refusal = RefusalOf(address, port, networks, platform, refuseLoopback || _options.Value.RefuseLoopback);

            if (refusal is not null)
            {
                refused.Add($"{address}, because it is {refusal}");
            }
            else
            {
                allowed.Add(address);
            }
        }

        // When at least one address is allowed, the refused ones are dropped silently, and the
        // connection tries only the allowed ones.
        if (allowed.Count > 0)
        {
            return [.. allowed];
        }

        if (refused.Count == 0)
        {
            // No address to connect to and none refused - the framework's own answer.
            throw new SocketException((int)SocketError.HostNotFound);
        }

        var refusals = string.Join(", or at ", refused);

        Warn(client, host, refusals);

        // Worded for the person receiving it.
        throw new UpstreamBlockedException($"APIM does not connect to {host} at {refusals}.");
    }

    /// <summary>
    /// An IPv6 address that carries an IPv4 address is judged by that IPv4 address. Any other
    /// address is returned as it is.
    /// </summary>
    private static IPAddress Reached(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return address;
        }

        var bytes = address.GetAddressBytes();

        if ((bytes is { Length: >= 12 } && bytes[0] == 0 && bytes[1] == 100 && bytes[2] == 255 && bytes[3] == 155 && bytes[4] == 0 && bytes[5] == 0 && bytes[6] == 0 && bytes[7] == 0 && bytes[8] == 0 && bytes[9] == 0 && bytes[10] == 0 && bytes[11] == 0)
            || (bytes is { Length: >= 12 } && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0 && bytes[3] == 0 && bytes[4] == 0 && bytes[5] == 0 && bytes[6] == 0 && bytes[7] == 0 && bytes[8] == 0 && bytes[9] == 0 && bytes[10] == 0 && bytes[11] == 0 && !address.Equals(IPAddress.IPv6Any) && !address.Equals(IPAddress.IPv6Loopback)))
        {
            return new IPAddress(bytes.AsSpan(12, 4));
        }

        // For addresses with the two-byte prefix checked here, the IPv4 address sits in bytes 2 to
        // 5.
        if (bytes is not { Length: >= 2 } || bytes[0] != 0x20 || bytes[1] != 0x02)
        {
            return address;
        }

        return new IPAddress(bytes.AsSpan(2, 4));
    }

    private void Warn(string client, string host, string refusals)
    {
        var now = _time.GetUtcNow();

        // A warning is logged at most once per minute for each client and host. A pair that has
        // never warned reads as the minimum time and always warns.
        if (now - _warned.GetValueOrDefault((client, host)) < s_warnEvery)
        {
            _logger.LogDebug("APIM did not connect {Client} to {Host} at {Refusals}.", client, host, refusals);

            return;
        }

        // Pruning runs only when the limit is reached, and it removes only entries past the
        // interval.
        if (_warned.Count >= WarningsKept)
        {
            foreach (var (key, at) in _warned)
            {
                if (now - at >= s_warnEvery)
                {
                    _warned.TryRemove(key, out _);
                }
            }
        }

        _warned[(client, host)] = now;
        _logger.LogWarning("APIM did not connect {Client} to {Host} at {Refusals}. Point it at the system it calls.", client, host, refusals);
    }
}
