using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// What an instance serves for one gateway: its own table and the reason it serves it.
/// </summary>
/// <remarks>
/// A gateway whose build fails is not served, but its table is in the index as refused, so its names
/// can be answered with the reason the build gave. <c>Refused</c> is null for a gateway met and servable.
/// </remarks>
public sealed record HostedGateway(string GatewayUid, RouteTable Table, string? Refused)
{
    /// <summary>Holds each hostname once; the first gateway to claim it serves it and the rest log a warning that points at the collision.</summary>
    internal static FrozenDictionary<string, HostedGateway> IndexOf(
        IReadOnlyDictionary<string, RouteTable> served,
        IReadOnlyDictionary<string, RouteTable> held,
        IReadOnlyDictionary<string, string> refused,
        ILogger logger)
    {
        var index = new Dictionary<string, HostedGateway>(StringComparer.OrdinalIgnoreCase);

        // Ordinal order by uid makes the winner of a contested hostname the same on every rebuild,
        // whatever order the dictionary yields.
        foreach (var (uid, table) in served.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            foreach (var hostname in table.Hostnames)
            {
                if (!index.TryAdd(hostname, new HostedGateway(uid, table, null)))
                {
                    logger.LogWarning("The hostname {Hostname} is listed by the tables of gateways '{Served}' and '{Ignored}'; the gateway serves it from the first.",
                        hostname, index[hostname].Table.Gateway, table.Gateway);
                }
            }
        }

        foreach (var (uid, refusal) in refused.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // Every refused uid must also be in held; a missing one throws and fails the whole
            // index.
            var table = held[uid];

            // A name another gateway serves keeps its answer; a hostname two failing
            // gateways share answers the first one's reason.
            foreach (var hostname in table.Hostnames)
            {
                index.TryAdd(hostname, new HostedGateway(uid, table, refusal));
            }
        }

        // The frozen copy keeps the same case-insensitive comparer, so "Api.Example" and
        // "api.example" find the same entry.
        return index.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }
}
