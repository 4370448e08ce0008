using OpenTelemetry.Logs;

namespace Fenvodor.Apim;

/// <summary>Registration of the access log's fields.</summary>
public static class AccessLineFieldsServiceCollectionExtensions
{
    /// <summary>
    /// Adds the call's fields to every access line before any exporter sees it: registered ahead of
    /// the telemetry, the processor runs ahead of the exporters.
    /// </summary>
    public static IServiceCollection AddAccessLineFields(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddHttpContextAccessor();

        return services.ConfigureOpenTelemetryLoggerProvider(logging => logging.AddProcessor<AccessLineFields>());
    }
}
