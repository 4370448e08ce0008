/*
 * Builds the webhook lookup from route tables. Each version typed "webhook" that has a channel
 * address is filed under the key KeyOf makes from its API prefix and version. A version without a
 * channel is logged and skipped. Keys ignore case.
 */
namespace Fenvodor.Apim;

using System.Collections.Frozen;
using Microsoft.Extensions.Logging;
using Fenvodor.Contracts.Wire;

public static class WebhookRoutes
{
    public static string KeyOf(string prefix, string version) => ApiEntry.RootOf(prefix, version);

    public static FrozenDictionary<string, ServedApi[]> Build(IEnumerable<RouteTable> tables, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(logger);

        var buckets = new Dictionary<string, List<ServedApi>>(StringComparer.OrdinalIgnoreCase);

        // Tables are ordered by GatewayUid, so each bucket's order is the same whatever order the
        // tables arrive in.
        foreach (var table in tables.OrderBy(table => table.GatewayUid, StringComparer.Ordinal))
        {
            foreach (var api in table.Apis)
            {
                // The type match is exact and case-sensitive, so "Webhook" is not served here.
                foreach (var version in api.Versions.Where(version => string.Equals(version.Type, "webhook", StringComparison.Ordinal)))
                {
                    if (version.ChannelAddress is null)
                    {
                        logger.LogWarning(
                            "The webhook '{Project}/{Api}@{Version}' is not served on gateway '{Gateway}' because its route table names no channel for it. It is served once a table names its channel.",
                            api.Project, api.Name, version.Version, table.Gateway);
                        continue;
                    }

                    var key = KeyOf(api.Prefix, version.Version);

                    // The same prefix and version from several tables or APIs share one bucket, so
                    // one key can yield several entries.
                    if (!buckets.TryGetValue(key, out var bucket))
                        buckets[key] = bucket = [];

                    bucket.Add(new ServedApi(table, api, version));
                }
            }
        }

        return buckets.ToFrozenDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
    }
}
