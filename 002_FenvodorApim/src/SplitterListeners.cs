using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Fenvodor.Acme;

namespace Fenvodor.Apim;

public static class SplitterListeners
{
    /// <summary>
    /// Time the host waits while stopping in addition to the splitter's own draining before cutting
    /// off connections that are still open.
    /// </summary>
    private static readonly TimeSpan s_stopMargin = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Binds the options and checks them at start, registers the splitter's services, and adds its
    /// listener plus the plain HTTP hosting addresses to Kestrel.
    /// </summary>
    public static IServiceCollection AddSplitterListeners(
        this IServiceCollection services,
        string[] hostingUrls)
    {
        services
            .AddOptions<SplitterOptions>()
            .BindConfiguration(SplitterOptions.Section)
            .ValidateOnStart();

        services.AddSingleton<IValidateOptions<SplitterOptions>>(new SplitterOptionsValidation(hostingUrls));

        // TryAdd keeps a TimeProvider that was registered earlier.
        services.TryAddSingleton(TimeProvider.System);

        services.AddSingleton<RefusedConnectionLog>();
        services.AddSingleton<SplitterConnection>();
        services.AddSingleton<SplitterStop>();
        // Resolved from the singleton, so the hosted service is the same SplitterStop instance the
        // container hands out elsewhere.
        services.AddHostedService(provider => provider.GetRequiredService<SplitterStop>());

        // The host's shutdown timeout has to cover the splitter's drain and finish, so open
        // connections aren't cut off before their time.
        services.AddOptions<HostOptions>()
            .Configure<IOptions<SplitterOptions>>((host, splitter) =>
            {
                // With Drain and Finish at 10 seconds each this needs 25 seconds. A longer timeout
                // already set is kept.
                var needed = splitter.Value.Drain + splitter.Value.Finish + s_stopMargin;

                if (needed > host.ShutdownTimeout)
                {
                    host.ShutdownTimeout = needed;
                }
            });

        services.AddOptions<KestrelServerOptions>()
            .Configure<IOptions<SplitterOptions>, SplitterConnection>((kestrel, options, splitter) =>
            {
                kestrel.AddServerHeader = false;

                kestrel.Listen(System.Net.IPEndPoint.Parse(options.Value.Address), listen =>
                {
                    // The next delegate is never called, so Kestrel's HTTP handling on this
                    // endpoint never sees the bytes and each connection goes straight to the
                    // splitter.
                    listen.Use(_ => splitter.OnConnectionAsync);
                });

                foreach (var hostingUrl in hostingUrls)
                {
                    // The splitter's own addresses, which answer its health check over plain HTTP.
                    ApimListeners.ListenOn(kestrel, Microsoft.AspNetCore.Http.BindingAddress.Parse(hostingUrl), _ => { });
                }
            });

        return services;
    }
}
