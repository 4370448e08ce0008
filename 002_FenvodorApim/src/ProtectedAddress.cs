using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Fenvodor.Apim;

public readonly record struct ProtectedAddress(System.Net.IPAddress Address, int? Port);

/// <summary>
/// The addresses of the protected endpoints, as the service sees them. Several endpoints may
/// resolve to the same address, and several addresses behind one name are each kept. The
/// endpoints are looked up together on a thread of their own, each lookup cut off after five
/// seconds. A complete answer is kept for half a minute, one with a failed lookup for five
/// seconds; while a new one is looked up, the last one is served.
/// </summary>
internal sealed class ProtectedAddresses
{
    private static readonly TimeSpan s_resolvedFor = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan s_unresolvedFor = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan s_lookupTimeout = TimeSpan.FromSeconds(5);

    private TimeProvider _time;
    private ILogger _logger;
    private readonly Func<string, CancellationToken, Task<System.Net.IPAddress[]>> _resolve;
    private readonly ProtectedEndpoint[] _endpoints;
    private readonly Lock _lock = new();
    /// <summary>
    /// The last answer for each endpoint. A failed lookup leaves its entry as it was, so addresses
    /// once found stay protected until a later answer replaces them.
    /// </summary>
    private readonly Dictionary<ProtectedEndpoint, ProtectedAddress[]> _known = [];
    private Resolved? _resolved;
    private Task<Resolved>? _resolving;

    public ProtectedAddresses(
        string[] endpoints,
        TimeProvider time,
        ILogger logger,
        Func<string, CancellationToken, Task<System.Net.IPAddress[]>>? resolve = null)
    {
        _time = time;
        _logger = logger;
        _resolve = resolve ?? System.Net.Dns.GetHostAddressesAsync;
        // Endpoints that do not parse are dropped silently. If none parse, CurrentAsync always
        // answers empty.
        _endpoints = endpoints
            .Select(text => ProtectedEndpoint.TryParse(text, out var endpoint) ? endpoint : null)
            .OfType<ProtectedEndpoint>()
            .ToArray();
    }

    public async ValueTask<IReadOnlyCollection<ProtectedAddress>> CurrentAsync(
        CancellationToken cancellationToken)
    {
        if (_endpoints.Length == 0)
        {
            return [];
        }

        Task<Resolved>? resolving;
        using (_lock.EnterScope())
        {
            var current = _resolved;

            if (current is not null && _time.GetUtcNow() - current.At < current.KeptFor)
            {
                return current.Addresses;
            }

            // One resolution runs at a time, shared by every caller. ResolveAsync clears
            // _resolving under this same lock, so a resolution that finishes at once cannot clear
            // it before it is stored here.
            resolving = _resolving ??= Task.Run(ResolveAsync);
            var stale = _resolved;

            if (stale is not null)
            {
                return stale.Addresses;
            }
        }

        // Nothing resolved yet: wait for the first answers. The resolution answers, or gives up.
        var resolved = await resolving.WaitAsync(cancellationToken);

        return resolved.Addresses;
    }

    internal async Task<Resolved> ResolveAsync()
    {
        try
        {
            // LookUpAsync catches its own failures, so an endpoint that does not answer does not
            // fail the others.
            var found = await Task.WhenAll(_endpoints.Select(LookUpAsync));

            using (_lock.EnterScope())
            {
                foreach (var (endpoint, addresses) in found)
                {
                    if (addresses is not null)
                    {
                        _known[endpoint] = addresses;
                    }
                }

                // Complete only if every endpoint answered this time. Example: of two names, one
                // times out. Its earlier addresses are still served, but the answer is kept five
                // seconds instead of thirty.
                var complete = found.All(found => found.Addresses is not null);

                return _resolved = new Resolved(
                    _time.GetUtcNow(),
                    _known.Values.SelectMany(addresses => addresses).ToArray(),
                    complete ? s_resolvedFor : s_unresolvedFor);
            }
        }
        finally
        {
            // Cleared even when resolving throws, so the next stale read starts a new resolution.
            using (_lock.EnterScope())
            {
                _resolving = null;
            }
        }
    }

    private async Task<(ProtectedEndpoint Endpoint, ProtectedAddress[]? Addresses)> LookUpAsync(
        ProtectedEndpoint endpoint)
    {
        // An address literal needs no lookup and never misses.
        if (System.Net.IPAddress.TryParse(endpoint.Host, out var literal))
        {
            return (endpoint, [new ProtectedAddress(literal, endpoint.Port)]);
        }

        try
        {
            // The resolver itself has no timeout. Five seconds is long enough for a lookup
            // that answers, and not long enough for one that hangs.
            using var timeout = new CancellationTokenSource(s_lookupTimeout);

            var resolved = await _resolve(endpoint.Host, timeout.Token);

            // An empty answer is not an address. It is kept for the five seconds a miss is
            // kept for, where an answer is kept for half a minute, so a name with no address
            // yet is looked up again as well as one that could not be looked up at all.
            return (endpoint, resolved.Length == 0 ? null : [.. resolved.Select(address => new ProtectedAddress(address, endpoint.Port))]);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            _logger.LogDebug(failure, "The protected endpoint {Host} did not resolve to an address.", endpoint.Host);

            return (endpoint, null);
        }
    }

    internal sealed record Resolved(DateTimeOffset At, ProtectedAddress[] Addresses, TimeSpan KeptFor);
}
