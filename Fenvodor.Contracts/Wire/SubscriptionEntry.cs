using Fenvodor.Contracts;

namespace Fenvodor.Contracts.Wire;

/// <summary>A subscription: the APIs it opens, how a caller proves it, and what it adds to the calls.</summary>
public sealed record SubscriptionEntry
{
    /// <summary>The subscription's uid.</summary>
    public string Uid { get; init; } = "";

    /// <summary>The subscription's name.</summary>
    public string Name { get; init; } = "";

    /// <summary>How it is proved: anonymous, apikey, queryparameter, basic, oidc or certificate.</summary>
    public string Type { get; init; } = "";

    /// <summary>The qualified names of the APIs it opens.</summary>
    public string[] Apis { get; init; } = [];

    /// <summary>Whether it opens anything.</summary>
    public bool Active { get; init; }

    /// <summary>The last moment it opens anything, inclusive; null for no end.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>The headers it adds to its calls; never null.</summary>
    public IReadOnlyDictionary<string, string> AdditionalHeaders
    {
        get;
        init => field = value ?? new Dictionary<string, string>();
    } = new Dictionary<string, string>();

    /// <summary>Its limit; null takes the version's.</summary>
    public RateLimit? RateLimit { get; init; }

    /// <summary>What proves it; never null.</summary>
    public SubscriptionCredential Credential
    {
        get;
        init => field = value ?? new SubscriptionCredential();
    } = new SubscriptionCredential();
}

/// <summary>What proves a subscription, by its type; secrets only as their <see cref="SecretHash"/>.</summary>
public sealed record SubscriptionCredential
{
    /// <summary>The client certificate of a certificate subscription.</summary>
    public SubscriptionCertificate? Certificate { get; init; }

    /// <summary>The hash of the X-Api-Key header's value.</summary>
    public string? ApiKeyHash { get; init; }

    /// <summary>The hash of the x-api-key query parameter's value.</summary>
    public string? QueryParameterHash { get; init; }

    /// <summary>The hash of the Basic credentials (<c>user:password</c>).</summary>
    public string? BasicHash { get; init; }

    /// <summary>The issuer and audience of an oidc subscription's tokens.</summary>
    public OidcCredential? Oidc { get; init; }
}

/// <summary>A client certificate by the authority that issued it and its name.</summary>
public sealed record SubscriptionCertificate
{
    /// <summary>The authority's name.</summary>
    public string Authority { get; init; } = "";

    /// <summary>The certificate's name.</summary>
    public string Name { get; init; } = "";
}
