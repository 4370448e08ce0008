using System;
using System.Linq;
using System.Net.Http;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Fenvodor.Apim;

public static class UpstreamGuardServiceCollectionExtensions
{
    public static IServiceCollection AddUpstreamGuard(this IServiceCollection services)
    {
        // Calling this again adds nothing. Any registration of UpstreamGuard, however it was made,
        // also skips the options and their validation.
        if (services.Any(service => service.ServiceType == typeof(UpstreamGuard)))
        {
            return services;
        }

        // Endpoints that cannot be parsed stop the host at start.
        services.AddOptions<UpstreamGuardOptions>()
            .BindConfiguration(UpstreamGuardOptions.Section)
            .Validate(options => (options.ProtectedEndpoints ?? []).All(text => ProtectedEndpoint.TryParse(text, out _)),
                $"{UpstreamGuardOptions.Section}:ProtectedEndpoints must each be a name or an address, with an optional port from 1 to 65535 after a colon, such as backend:8080 or nats.")
            .ValidateOnStart();

        // TryAdd keeps a TimeProvider that is already registered.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<UpstreamGuard>();

        return services;
    }

    /// <summary>
    /// An `HttpClient` whose every connection attempt is checked by the upstream guard.
    /// </summary>
    public static IHttpClientBuilder AddGuardedHttpClient(this IServiceCollection services, string name, string client, bool refuseLoopback = false, bool oidc = false)
    {
        services.AddUpstreamGuard();

        // Each primary handler gets its own SocketsHttpHandler. With no upstream networks, only
        // the platform and fixed refusals apply.
        var builder = services.AddHttpClient(name).ConfigurePrimaryHttpMessageHandler(provider
            => provider.GetRequiredService<UpstreamGuard>().Guarded(new SocketsHttpHandler(), client, null, refuseLoopback: refuseLoopback));

        // An OpenID Connect issuer's client takes its timeout from the oidc.httpTimeoutSeconds knob, when set.
        return oidc ? builder.ConfigureHttpClient((provider, http) =>
        {
            if (provider.GetRequiredService<IConfiguration>().GetValue<int?>(OidcHttpTimeoutSeconds) is int seconds and > 0)
            {
                http.Timeout = TimeSpan.FromSeconds(seconds);
            }
        }) : builder;
    }

    /// <summary>The setting of the OpenID Connect issuers' client timeout, in seconds.</summary>
    public const string OidcHttpTimeoutSeconds = "Fenvodor:Apim:Oidc:HttpTimeoutSeconds";
}
