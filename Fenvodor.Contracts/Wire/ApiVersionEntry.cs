using System.Text.Json;
using Fenvodor.Contracts;

namespace Fenvodor.Contracts.Wire;

/// <summary>One version of an API: a proxy to upstreams, or a webhook into a channel.</summary>
public sealed record ApiVersionEntry
{
    /// <summary>The version's name, such as <c>v1</c>.</summary>
    public string Version { get; init; } = "";

    /// <summary>The version's uid.</summary>
    public string VersionUid { get; init; } = "";

    /// <summary><c>proxy</c> or <c>webhook</c>.</summary>
    public string Type { get; init; } = "";

    /// <summary>The gateway that serves the version, when this one relays its calls there.</summary>
    public RelayTarget? Relay { get; init; }

    /// <summary>The reverse proxy's route configurations.</summary>
    public JsonElement[] Routes { get; init; } = [];

    /// <summary>The reverse proxy's cluster configurations.</summary>
    public JsonElement[] Clusters { get; init; } = [];

    /// <summary>How the gateway authenticates to the upstream; null for not at all.</summary>
    public UpstreamAuth? Authentication { get; init; }

    /// <summary>How the gateway connects to the upstream.</summary>
    public UpstreamConnection? Connection { get; init; }

    /// <summary>The environment's certificates (PEM) the connection may trust.</summary>
    public string[]? TrustedCertificates { get; init; }

    /// <summary>The rules the version adds to its gateway's.</summary>
    public GatewayRules? Rules { get; init; }

    /// <summary>The version's limit per subscription, where the subscription names none.</summary>
    public RateLimit? RateLimit { get; init; }

    /// <summary>The channel a webhook publishes to.</summary>
    public ChannelAddress? ChannelAddress { get; init; }

    /// <summary>The channel's name.</summary>
    public string? Channel { get; init; }

    /// <summary>Whether the webhook passes through without being stored.</summary>
    public bool ChannelPassThrough { get; init; }
}

/// <summary>A channel by its project's uid and its own.</summary>
public sealed record ChannelAddress
{
    /// <summary>The project's uid.</summary>
    public string ProjectUid { get; init; } = "";

    /// <summary>The channel's uid.</summary>
    public string ChannelUid { get; init; } = "";
}
