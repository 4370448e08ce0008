using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;
using Yarp.ReverseProxy.Configuration;

namespace Fenvodor.Apim;

/// <summary>
/// The route tables a platform sent, read as the routes and clusters the reverse proxy is
/// told to forward. Versions served directly get their upstream authentication added to
/// their routes; versions behind a relay get a relay cluster of their own.
/// </summary>
public static class RouteTableProxyConfiguration
{
	/// <summary>
	/// The relay destination and the key of the relay cluster's only destination share this name.
	/// </summary>
	private const string RelayClusterName = "relay";
	private const string RelayDestination = "http://relay.invalid/";

	/// <summary>
	/// Reads the tables into the configuration the proxy is told to forward: the routes,
	/// the clusters and the entry each route leads back to.
	/// </summary>
	public static (List<RouteConfig> Routes, List<ClusterConfig> Clusters, Dictionary<string, ServedApi> ApiByRoute) Build(
		IEnumerable<RouteTable> tables,
		ILogger logger)
	{
		ArgumentNullException.ThrowIfNull(tables);
		ArgumentNullException.ThrowIfNull(logger);

		var routes = new List<RouteConfig>();
		var clusters = new List<ClusterConfig>();
		var apisByRoute = new Dictionary<string, ServedApi>(StringComparer.Ordinal);

		// Tables are read in ordinal gateway order, so the output is the same for the same tables.
		// A route ID used twice is mapped to the later gateway's entry.
		foreach (var table in tables.OrderBy(table => table.GatewayUid, StringComparer.Ordinal))
		{
			foreach (var api in table.Apis)
			{
				// Only the proxy versions are served here.
				foreach (var version in api.Versions.Where(version => string.Equals(version.Type, "proxy", StringComparison.Ordinal)))
				{
					if (version.Relay is { } relay)
					{
						AddRelayed(table, api, version, relay, routes, clusters, apisByRoute, logger);

						continue;
					}

					var upstream = UpstreamOf(table, api, version, out var authentication, out var tokenCacheKey);

					// A non-null result is the reason the version can't be served, and the version
					// is skipped.
					if (upstream is not null)
					{
						logger.LogWarning(
							"The API version '{Project}/{Api}@{Version}' is not served on gateway '{Gateway}'. {Problem}",
							api.Project, api.Name, version.Version, table.Gateway, upstream);

						continue;
					}

					try
					{
						var trusted = TrustedOf(table, version);
						// A size that can't be parsed sets no ceiling, and each route keeps its
						// own limit.
						var maxRequestSize = RequestSize.TryParse(table.MaxRequestSize, out var size) ? size : (long?)null;
						// Both arrays are built before anything is added, so a route or cluster
						// that fails to read leaves out the whole version rather than part of it.
						var routeConfigs = version.Routes.Select(route => RouteOf(route, authentication, maxRequestSize)).ToArray();
						var clusterConfigs = version.Clusters.Select(cluster =>
							ClusterOf(cluster, table, api, version, tokenCacheKey, trusted)).ToArray();

						routes.AddRange(routeConfigs);
						clusters.AddRange(clusterConfigs);

						var served = new ServedApi(table, api, version);

						foreach (var route in routeConfigs)
						{
							apisByRoute[route.RouteId] = served;
						}
					}
					catch (JsonException failure)
					{
						logger.LogWarning(
							failure,
							"The API version '{Project}/{Api}@{Version}' is not served on gateway '{Gateway}' because its routes could not be read.",
							api.Project, api.Name, version.Version, table.Gateway);
					}
				}
			}
		}

		return (routes, clusters, apisByRoute);
	}

	// A version behind a relay gets one relay destination under a cluster of its own, and
	// its routes lead to that cluster. There is no upstream to reach at this gateway, so no
	// upstream authentication applies.
	private static void AddRelayed(
		RouteTable table,
		ApiEntry api,
		ApiVersionEntry version,
		RelayTarget relay,
		List<RouteConfig> routes,
		List<ClusterConfig> clusters,
		Dictionary<string, ServedApi> apisByRoute,
		ILogger logger)
	{
		// The cluster is named after the version's route qualifier.
		var clusterId = string.Join(
			'/',
			api.RouteQualifier(table.GatewayUid, version.Version),
			RelayClusterName);

		try
		{
			var maxRequestSize = RequestSize.TryParse(table.MaxRequestSize, out var size) ? size : (long?)null;
			// Relayed routes carry no upstream authentication, and the stored cluster ID is
			// replaced by the relay cluster.
			var routeConfigs = version.Routes.Select(route =>
				RouteOf(route, [], maxRequestSize) with {ClusterId = clusterId}).ToArray();

			routes.AddRange(routeConfigs);
			// The destination address is fixed; which gateway serves the API travels in the
			// metadata.
			clusters.Add(new ClusterConfig
			{
				ClusterId = clusterId,
				Destinations = new Dictionary<string, DestinationConfig>(StringComparer.Ordinal)
				{
					[RelayClusterName] = new()
					{
						Address = RelayDestination
					}
				},
				Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
				{
					// The gateway that serves the API.
					["fenvodor-relay"] = relay.GatewayUid
				}
			});

			var served = new ServedApi(table, api, version);

			foreach (var route in routeConfigs)
			{
				apisByRoute[route.RouteId] = served;
			}
		}
		catch (JsonException failure)
		{
			logger.LogWarning(
				failure,
				"The API version '{Project}/{Api}@{Version}' is not served on gateway '{Gateway}' because its routes could not be read.",
				api.Project, api.Name, version.Version, table.Gateway);
		}
	}

	/// <summary>
	/// Reads how the version reaches its upstream: the authentication compiled to
	/// the upstream request header sets YARP adds to the route, and the cache key of
	/// the fetched access token when a part of it fetches one. Returns the problem
	/// when the version can't be served.
	/// </summary>
	private static string? UpstreamOf(
		RouteTable table,
		ApiEntry api,
		ApiVersionEntry version,
		out IReadOnlyDictionary<string, string>[] authentication,
		out string? tokenCacheKey)
	{
		// The key is built before compiling because the compiler takes it. It is only handed out
		// when a transform fetches a token.
		var cacheKey = new TokenCacheKey(table.EnvironmentUid, api.ProjectUid, api.Uid, version.Version).ToString();

		// It is set before compiling, so every early return leaves it null.
		tokenCacheKey = null;

		if (!UpstreamAuthCompiler.TryCompile(version.Authentication, cacheKey, out authentication, out var problem))
		{
			return problem;
		}

		if (authentication.Any(UpstreamAuthCompiler.FetchesToken))
		{
			tokenCacheKey = cacheKey;
			// Token-fetching transforms get the version's connection settings and trusted
			// certificates; the other transforms are kept as they are.
			authentication = authentication.Select(transform =>
				UpstreamAuthCompiler.FetchesToken(transform)
					? UpstreamTls.WithTokenTls(transform, version.Connection, TrustedOf(table, version))
					: transform).ToArray();
		}

		// Compiling doesn't check the version's connection settings; a version whose
		// settings are wrong is left out like any other one that couldn't be served.
		if (version.Connection is not null)
		{
			var connectionProblem = UpstreamSettings.Problem(version.Connection, "");

			if (connectionProblem is not null)
			{
				// Item2 holds the problem's message.
				return connectionProblem.Value.Item2;
			}
		}

		return null;
	}

	private static RouteConfig RouteOf(
		JsonElement stored,
		IReadOnlyDictionary<string, string>[] authentication,
		long? maxRequestSize)
	{
		var route = JsonSerializer.Deserialize<RouteConfig>(stored, FenvodorJson.ProxyConfiguration)!;

		// The rate limiter policy of the stored route is not applied.
		route = route with
		{
			RateLimiterPolicy = null
		};

		// The header sets the upstream authentication adds before the ones the route has.
		var transforms = route.Transforms ?? [];
		// The table's size is a ceiling the route may only lower. With a ceiling of 10 MB, a route
		// at 1 MB keeps 1 MB. A route at 20 MB, 0, -1 or with no size gets 10 MB.
		var maxRequestBodySize = maxRequestSize is not { } ceiling
			? route.MaxRequestBodySize
			: route.MaxRequestBodySize is { } configured && configured > 0 && configured < ceiling
				? configured
				: ceiling;

		// The authentication header sets come first, so they run before the route's own
		// transforms.
		route = route with
		{
			Transforms = [..authentication, ..transforms],
			MaxRequestBodySize = maxRequestBodySize
		};

		return route;
	}

	private static ClusterConfig ClusterOf(
		JsonElement stored,
		RouteTable table,
		ApiEntry api,
		ApiVersionEntry version,
		string? tokenCacheKey,
		string[] trusted)
	{
		// The stored metadata is kept, and "fenvodor-served-as" replaces any entry it already had
		// under that key.
		var cluster = JsonSerializer.Deserialize<ClusterConfig>(stored, FenvodorJson.ProxyConfiguration)!;

		// How the upstream is reached travels in the cluster's metadata, together with
		// the name of the served API version.
		var metadata = new Dictionary<string, string>(UpstreamHandlerFactory.WithUpstream(
			cluster.Metadata, version.Connection, tokenCacheKey, trusted, table.Upstreams?.Networks)
			?? new Dictionary<string, string>(),
			StringComparer.Ordinal)
		{
			["fenvodor-served-as"] =
				$"API version '{api.QualifiedName}@{version.Version}' on gateway '{table.Gateway}'"
		};

		return cluster with {Metadata = metadata};
	}

	/// <summary>
	/// The certificates an upstream connection may rely on: the platform's own
	/// authority and, when the version's connection trusts the environment's
	/// certificates, the ones given to the version.
	/// </summary>
	private static string[] TrustedOf(RouteTable table, ApiVersionEntry version) => [
		..new[]
		{
			table.PlatformAuthority
		}.OfType<string>(),
		..version.Connection?.TrustEnvironmentCertificates == true
			? version.TrustedCertificates ?? []
			: []
	];
}
