using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Yarp.ReverseProxy.Configuration;
using Yarp.ReverseProxy.Forwarder;

namespace Fenvodor.Apim;

/// <summary>
/// Registration of APIM's services and pipeline steps on a web host.
/// </summary>
public static class ApimServiceCollectionExtensions
{
    /// <summary>
    /// Binds <see cref="ApimOptions"/> from configuration, validates them at startup, and lifts
    /// the body cap when <see cref="ApimOptions.MaxRequestBodySize"/> is set.
    /// </summary>
    public static IServiceCollection AddApimOptions(this IServiceCollection services) => services
        .AddOptions<ApimOptions>()
        .BindConfiguration(ApimOptions.Section)
        .PostConfigure<Microsoft.Extensions.Configuration.IConfiguration>((options, configuration) => options.Home = ApimOptions.HomeOf(configuration))
        .Validate(o => o.InstanceId >= ApimOptions.FirstInstance, $"{ApimOptions.Section}:InstanceId must be {ApimOptions.FirstInstance} or more. Set it to this gateway's instance number, which its credential file is named after.")
        .Validate(o => o.MaxRequestBodySize is null or > 0, $"{ApimOptions.Section}:MaxRequestBodySize must be a positive number of bytes. Remove it to keep the web server's own limit.")
        .Validate(o => o.OfflineStart.MaxAge > TimeSpan.Zero, $"{ApimOptions.Section}:OfflineStart:MaxAge must be longer than zero. Set it to how long a site instance serves its route tables without its link, such as 1.00:00:00 for 24 hours.")
        .Validate(o => o.TraceSampleRatio is >= 0 and <= 1, $"{ApimOptions.Section}:TraceSampleRatio must be between 0 and 1. Set it to the share of calls the gateway keeps a trace of, 1 for every call.")
        .Validate(o => o.Enrolment is not { Length: > 0 } || o.EnrolmentName is { Length: > 0 }, ApimOptions.EnrolmentNameMissing)
        .ValidateOnStart()
        .Services
        .AddOptions<KestrelServerOptions>()
        .Configure<IOptions<ApimOptions>>((kestrel, apim) =>
        {
            // The gateway does not name the server it runs on; other bounds are Kestrel's
            // defaults.
            kestrel.AddServerHeader = false;

            // Reading apim.Value runs the ApimOptions validation, so a zero or negative limit
            // fails here and never reaches Kestrel; unset, Kestrel keeps its own limit.
            if (apim.Value.MaxRequestBodySize is { } limit)
            {
                kestrel.Limits.MaxRequestBodySize = limit;
            }
        })
        .Services;

    /// <summary>
    /// Registers YARP with an empty in-memory configuration, the state and route tables the
    /// instance serves, and either a site's own sync or the watcher of the hub's route tables.
    /// </summary>
    public static IReverseProxyBuilder AddRouteTables(this IServiceCollection services, bool site)
    {
        // The proxy starts with no routes and no clusters; it routes nothing until route tables
        // are loaded.
        var builder = services.AddReverseProxy().LoadFromMemory([], []);

        AffinityKeyRing.Register(services);

        // The clock, and the state and route tables this instance serves.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<ApimInstanceState>();
        services.AddSingleton<ServedRouteTables>();
        services.AddSingleton<RouteTableFiles>();

        if (site)
        {
            // At a site: the sync, with the link, relay and certificates it works with.
            services.AddOptions<SiteGatewaySyncOptions>();
            services.AddSingleton<SiteCertificateFiles>();
            services.AddSingleton<SiteRelay>();
            services.AddSingleton<SiteLink>();
            services.AddSingleton<SiteCertificateOrders>();
            services.AddSingleton<SiteGatewaySync>();
            // The hosted service is the same singleton other services resolve;
            // AddHostedService<SiteGatewaySync>() would start a second, separate instance.
            services.AddHostedService(provider => provider.GetRequiredService<SiteGatewaySync>());
        }
        else
        {
            // Otherwise: the watcher of the route tables and the report of the instance's status.
            services.AddHostedService<RouteTableWatcher>();
            services.AddHostedService<ApimInstanceStatusReporter>();
        }

        return builder;
    }

    /// <summary>
    /// Registers the upstream connection: the client an API version's token endpoint is called
    /// with, the relay sender, and the forwarder's own HTTP client factory. YARP's forwarder logs
    /// at warning and above only.
    /// </summary>
    public static IServiceCollection AddUpstreams(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();

        // The client the tokens of an API version's token endpoint are fetched with.
        services.AddGuardedHttpClient("fenvodor-upstream-tokens", "the token endpoint of an API version", oidc: false);
        services.AddSingleton<UpstreamTokens>();

        // The relay sender and its options.
        services.AddOptions<RelaySenderOptions>();
        services.AddSingleton<RelaySender>();

        services.TryAddSingleton(TimeProvider.System);
        // Replace removes the first IForwarderHttpClientFactory registered, if any, and adds this
        // one in its place.
        services.Replace(ServiceDescriptor.Singleton<IForwarderHttpClientFactory, UpstreamHandlerFactory>());

        // The filter raises the minimum level for the forwarder's category only; other YARP
        // categories keep the host's levels.
        return services.AddLogging(logging =>
            logging.AddFilter("Yarp.ReverseProxy.Forwarder.HttpForwarder", LogLevel.Warning));
    }

    /// <summary>
    /// The gate's checks of a call: the caller's network, the caller's own call rate, and the
    /// client certificate.
    /// </summary>
    public static IServiceCollection AddGatewayGate(this IServiceCollection services)
    {
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<CallerLimiter>();
        services.AddSingleton<CertificateJudge>();
        // Anything that takes IEnumerable<IGatewayRule> gets these rules in registration order:
        // networks, then limits, then certificates.
        services.AddSingleton<IGatewayRule, CallerNetworks>();
        services.AddSingleton<IGatewayRule, CallerLimits>();
        services.AddSingleton<IGatewayRule, ClientCertificates>();
        services.AddSingleton<GatewayGate>();

        return services;
    }

    /// <summary>
    /// The step that reads the credential a call is made under and puts its subscription in the
    /// request's properties, along with the validator it reads web-token credentials with and the
    /// client of their issuers.
    /// </summary>
    public static IServiceCollection AddSubscriptions(this IServiceCollection services)
    {
        services.AddGuardedHttpClient("oidc-issuers", "an OpenID Connect issuer of a subscription", oidc: true);
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<OidcIssuers>();
        services.AddSingleton<OidcTokenValidator>();
        services.AddSingleton<SubscriptionFilter>();

        return services;
    }

    /// <summary>
    /// The subscription rate limits and the <see cref="ILimitStore"/> their budgets are spent
    /// against; at a site, also the site's own limit store.
    /// </summary>
    public static IServiceCollection AddSubscriptionLimits(this IServiceCollection services, bool site = false)
    {
        services.TryAddSingleton(TimeProvider.System);
        services.AddOptions<SubscriptionLimitOptions>();
        // A limit store registered before this call is kept; otherwise the NATS store is used.
        services.TryAddSingleton<ILimitStore, NatsLimitStore>();

        if (site)
        {
            // The site's own limit store, also run as a hosted service.
            services.AddSingleton<SiteLimitStore>();
            // Resolved from the singleton, so the hosted service and its other users share one
            // SiteLimitStore.
            services.AddHostedService(provider => provider.GetRequiredService<SiteLimitStore>());
        }

        services.AddSingleton<SubscriptionLimiter>();
        services.AddSingleton<SubscriptionLimitStep>();

        return services;
    }

    /// <summary>
    /// The webhook path's own pair of services: the endpoint and the publisher.
    /// </summary>
    public static IServiceCollection AddWebhooks(this IServiceCollection services)
    {
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<WebhookPublisher>();
        services.AddSingleton<WebhookEndpoint>();

        return services;
    }
}
