using System.Collections.Concurrent;
using System.Net;
using System.Runtime.CompilerServices;
using Fenvodor.Contracts;

namespace Fenvodor.Apim;

/// <summary>
/// A gateway's network rule: whether the address a request comes from may reach the gateway.
///
/// The gateway's list is consulted at the gateway and a version's list, where it has one, at the
/// version. A caller withheld is told the gateway does not exist, so it cannot be told apart from a
/// name that was never published.
/// </summary>
public sealed class CallerNetworks : IGatewayRule
{
    /// <summary>
    /// One shared 404 refusal, identical to the answer for an unpublished name.
    /// </summary>
    private static readonly GateRefusal s_refused = new(StatusCodes.Status404NotFound, "network_refused", 0);

    // Parsed lists are kept per array instance, compared by reference.
    private static readonly ConditionalWeakTable<string[], Ranges> s_parsed = new();

    /// <summary>
    /// Admits an address the list admits.
    ///
    /// An empty list withholds every address, so reaching the gateway from anywhere needs the
    /// <c>internet</c> marker.
    /// </summary>
    /// <param name="networks">
    /// The list as it is published: CIDR prefixes and the <c>internet</c> marker.
    /// </param>
    /// <param name="caller">
    /// The address the request came from, <see langword="null"/> when it could not be told, which is
    /// refused unless the list carries the marker.
    /// </param>
    public static bool Admits(string[] networks, IPAddress? caller)
    {
        ArgumentNullException.ThrowIfNull(networks);

        // The parse is cached per array instance and lives as long as that array. An equal list in
        // a different array is parsed again.
        var ranges = s_parsed.GetValue(networks, Parse);

        // The marker is checked before the caller, so a request with no address is admitted when
        // the list carries it.
        if (ranges.Internet)
        {
            return true;
        }

        if (caller is null)
        {
            return false;
        }

        // The caller is compared in its normalized form.
        var peer = EntranceConnection.Normalized(caller);

        foreach (var range in ranges.Networks)
        {
            if (range.Contains(peer))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps the prefixes and notes the internet marker. Entries that are neither are skipped.
    /// </summary>
    private static Ranges Parse(string[] networks)
    {
        var internet = false;
        var prefixes = new List<IPNetwork>(networks.Length);

        foreach (var entry in networks)
        {
            // The marker must match exactly and is case-sensitive. Any other spelling falls
            // through and is dropped as an unparsable prefix.
            if (string.Equals(entry, "internet", StringComparison.Ordinal))
            {
                internet = true;
                continue;
            }

            // Unparsable entries are dropped silently, so a list holding only such entries
            // withholds every address.
            if (IPNetwork.TryParse(entry, out var prefix))
            {
                prefixes.Add(prefix);
            }
        }

        return new Ranges(internet, prefixes.ToArray());
    }

    public bool Counts => false;

    public ValueTask<GateRefusal?> JudgeGatewayAsync(HttpContext context, Contracts.Wire.RouteTable table)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(table);

        // A gateway with no list is judged as an empty one and refuses everyone.
        return ValueTask.FromResult(Admits(table.Networks ?? [], context.Connection.RemoteIpAddress) ? null : s_refused);
    }

    public ValueTask<GateRefusal?> JudgeVersionAsync(HttpContext context, ServedApi target, GatewayRules rules)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(rules);

        var networks = rules.Networks;

        // A version with no list adds no rule of its own.
        return ValueTask.FromResult(networks is null || Admits(networks, context.Connection.RemoteIpAddress) ? null : s_refused);
    }

    /// <param name="Internet">
    /// <see langword="true"/> when the list carries the <c>internet</c> marker, which admits every address.
    /// </param>
    /// <param name="Networks">The prefixes the list carries.</param>
    private sealed record Ranges(bool Internet, IPNetwork[] Networks);
}
