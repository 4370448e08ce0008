using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Fenvodor.Contracts;

namespace Fenvodor.Apim;

/// <summary>
/// Listens on each of the instance's entrances set in <see cref="ApimOptions.Entrances"/> and on the host's own addresses, which serve
/// the default entrance when no entrances are set.
/// </summary>
public static class ApimListeners
{
    /// <summary>
    /// Registers the entrances' listeners and the services they need, given the addresses the host was started on.
    /// </summary>
    public static IServiceCollection AddEntrances(this IServiceCollection services, string[] hostingUrls, bool site)
    {
        // Checks the entrances and the host's own addresses at the start.
        services.AddSingleton<IValidateOptions<ApimOptions>>(new EntranceOptionsValidation(hostingUrls));

        services.AddSingleton<ServedCertificates>();
        services.AddSingleton<AcmeChallenges>();
        services.AddSingleton<GatewayTls>();

        if (!site)
        {
            services.AddHostedService<ServedCertificateWatcher>();
        }

        // Reading apim.Value runs EntranceOptionsValidation first, so the Parse calls below only
        // see values it accepted, and a bad setting fails with its messages.
        services.AddOptions<KestrelServerOptions>().Configure<IOptions<ApimOptions>, IServiceProvider>((kestrel, apim, provider) =>
        {
            Listen(kestrel, apim.Value, hostingUrls, provider);
        });

        return services;
    }

    private static void Listen(KestrelServerOptions kestrel, ApimOptions options, string[] hostingUrls, IServiceProvider services)
    {
        var tls = services.GetRequiredService<GatewayTls>();

        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(EntranceConnection).FullName!);

        var entrances = options.Entrances ?? Array.Empty<ApimEntranceOptions>();

        foreach (var entrance in entrances)
        {
            var proxyFrom = (entrance.ProxyFrom ?? Array.Empty<string>()).Select(address => EntranceConnection.Normalized(System.Net.IPAddress.Parse(address))).ToArray();

            Bind(kestrel, BindingAddress.Parse(entrance.Url), entrance.Name, proxyFrom, tls, logger);
        }

        foreach (var url in hostingUrls)
        {
            // With entrances set, the host's own addresses get no entrance name; without them they
            // serve the default entrance. No proxies are listed for them.
            Bind(kestrel, BindingAddress.Parse(url), entrances.Length > 0 ? null : options.DefaultEntrance, [], tls, logger);
        }
    }

    private static void Bind(KestrelServerOptions kestrel, BindingAddress address, string? entrance, System.Net.IPAddress[] proxyFrom, GatewayTls tls, ILogger logger)
    {
        ListenOn(kestrel, address, listen =>
        {
            // Connection middleware runs in the order added: EntranceConnection sees the
            // connection before TLS, and AfterHandshake sees it after.
            listen.Use(next => new EntranceConnection(next, entrance, proxyFrom, IsHttps(address), logger).OnConnectionAsync);

            if (IsHttps(address))
            {
                listen.UseHttps(tls.Options());

                // Runs after the TLS handshake.
                listen.Use(EntranceConnection.AfterHandshake);
            }
        });
    }

    /// <summary>
    /// Listens on the address with Kestrel's ListenLocalhost, Listen(IPAddress) or ListenAnyIP, depending on its host.
    /// </summary>
    internal static void ListenOn(KestrelServerOptions kestrel, BindingAddress address, Action<ListenOptions> configure)
    {
        // A URL's IPv6 address is written inside brackets.
        var host = address.Host.Trim('[', ']');

        // ListenLocalhost binds both the IPv4 and the IPv6 loopback.
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            kestrel.ListenLocalhost(address.Port, configure);
        }
        else if (System.Net.IPAddress.TryParse(host, out var ipAddress))
        {
            kestrel.Listen(ipAddress, address.Port, configure);
        }
        else
        {
            kestrel.ListenAnyIP(address.Port, configure);
        }
    }

    public static bool IsHttps(BindingAddress address)
    {
        return string.Equals(address?.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }
}
