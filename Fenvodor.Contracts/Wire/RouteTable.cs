using Fenvodor.Contracts;

namespace Fenvodor.Contracts.Wire;

/// <summary>
/// What the platform routes through one gateway: its names, hostnames, entrances and rules, the APIs it
/// serves and the subscriptions that open them. Kept as camelCase JSON in KV <c>wk-apim</c> at
/// <c>routetable.&lt;gatewayUid&gt;</c>.
/// </summary>
public sealed record RouteTable
{
    /// <summary>The gateway's uid.</summary>
    public string GatewayUid { get; init; } = "";

    /// <summary>The gateway's name.</summary>
    public string Gateway { get; init; } = "";

    /// <summary>The environment's uid.</summary>
    public string EnvironmentUid { get; init; } = "";

    /// <summary>The environment's name.</summary>
    public string Environment { get; init; } = "";

    /// <summary>The KV revision the table was read at.</summary>
    public long Revision { get; init; }

    /// <summary>When the platform made the table.</summary>
    public DateTimeOffset GeneratedAt { get; init; }

    /// <summary>Which instances serve it: <c>hub</c> or <c>site</c>.</summary>
    public string ServedBy { get; init; } = "";

    /// <summary>The rules the table needs enforced; an instance that lacks one of them refuses the table.</summary>
    public string[]? Requires { get; init; }

    /// <summary>The hostnames the gateway answers.</summary>
    public string[] Hostnames { get; init; } = [];

    /// <summary>The entrances the gateway answers on; none without a list.</summary>
    public string[]? Entrances { get; init; }

    /// <summary>The certificates of the gateway's hostnames.</summary>
    public HostnameCertificate[]? Certificates { get; init; }

    /// <summary>The APIs the gateway serves.</summary>
    public ApiEntry[] Apis { get; init; } = [];

    /// <summary>The subscriptions that open them.</summary>
    public SubscriptionEntry[] Subscriptions { get; init; } = [];

    /// <summary>The gateways whose calls this one takes over the relay.</summary>
    public RelayAdmission[] RelayAdmissions { get; init; } = [];

    /// <summary>The largest request body, such as <c>10MB</c>; null sets no ceiling.</summary>
    public string? MaxRequestSize { get; init; }

    /// <summary>What the gateway's upstreams may be; null leaves them unrestricted.</summary>
    public RouteTableUpstreams? Upstreams { get; init; }

    /// <summary>The platform's own authority (PEM), which upstream connections may rely on.</summary>
    public string? PlatformAuthority { get; init; }

    /// <summary>The caller networks admitted: null refuses everyone, <c>internet</c> admits all.</summary>
    public string[]? Networks { get; init; }

    /// <summary>The limit per caller address; null is none.</summary>
    public RateLimit? CallerLimit { get; init; }

    /// <summary>The client certificates the gateway asks for; null asks none.</summary>
    public RouteTableClientCertificate? ClientCertificate { get; init; }

    /// <summary>The OIDC signing keys the platform pushes, as a JWK Set.</summary>
    public string? Jwks { get; init; }
}

/// <summary>The networks a gateway's upstreams must be in.</summary>
public sealed record RouteTableUpstreams
{
    /// <summary>The networks; null leaves them unrestricted.</summary>
    public string[]? Networks { get; init; }
}

/// <summary>A gateway's client-certificate mode and the authorities it trusts.</summary>
public sealed record RouteTableClientCertificate
{
    /// <summary>The mode: <c>none</c>, <c>optional</c> or <c>required</c>; null asks nothing.</summary>
    public string? Mode { get; init; }

    /// <summary>The authorities whose certificates are accepted.</summary>
    public ClientCertificateAuthority[]? Authorities { get; init; }
}
