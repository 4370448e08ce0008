using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Fenvodor.Nats.Telemetry;

/// <summary>Where a site's collector forwards what it receives.</summary>
public sealed class SiteCollectorOptions
{
    /// <summary>The hub's ingest base address, from <c>Fenvodor:Telemetry:Endpoint</c>; null forwards nothing.</summary>
    public Uri? Endpoint { get; init; }

    /// <summary>Reads the options.</summary>
    /// <exception cref="OptionsValidationException">The endpoint is set but is no absolute http or https address.</exception>
    public static SiteCollectorOptions From(IConfiguration configuration)
    {
        var key = FenvodorTelemetry.Section + ":Endpoint";
        var text = configuration[key];
        if (string.IsNullOrEmpty(text))
        {
            return new();
        }

        return Uri.TryCreate(text, UriKind.Absolute, out var endpoint) && endpoint.Scheme is "http" or "https"
            ? new() { Endpoint = endpoint }
            : throw new OptionsValidationException(key, typeof(SiteCollectorOptions),
                [$"{key} must be an absolute http or https address, such as https://ingest.example.com, not '{text}'."]);
    }
}
