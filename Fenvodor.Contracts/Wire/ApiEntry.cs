using System.Text.Json.Serialization;

namespace Fenvodor.Contracts.Wire;

/// <summary>An API a gateway serves, with its versions.</summary>
public sealed record ApiEntry
{
    /// <summary>The API's uid.</summary>
    public string Uid { get; init; } = "";

    /// <summary>The API's name.</summary>
    public string Name { get; init; } = "";

    /// <summary>The project's uid.</summary>
    public string ProjectUid { get; init; } = "";

    /// <summary>The project's name.</summary>
    public string Project { get; init; } = "";

    /// <summary>The path prefix the API's versions are rooted under.</summary>
    public string Prefix { get; init; } = "";

    /// <summary>The API's versions.</summary>
    public ApiVersionEntry[] Versions { get; init; } = [];

    /// <summary>The name subscriptions list the API by: <c>project/name</c>.</summary>
    [JsonIgnore]
    public string QualifiedName => Project + "/" + Name;

    /// <summary>The root path of <paramref name="version"/>, such as <c>/orders/v1</c>.</summary>
    public string RootOf(string version) => RootOf(Prefix, version);

    /// <summary>The root path of a prefix and version, with single slashes: <c>/prefix/version</c>.</summary>
    public static string RootOf(string prefix, string version) =>
        "/" + string.Join('/', $"{prefix}/{version}".Split('/', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// What the hub's route ids of <paramref name="version"/> start with (<c>&lt;qualifier&gt;/&lt;route&gt;</c>):
    /// <c>gatewayUid/apiUid@version</c>, so route ids stay unique across gateways.
    /// </summary>
    public string RouteQualifier(string gatewayUid, string version) => $"{gatewayUid}/{Uid}@{version}";
}
