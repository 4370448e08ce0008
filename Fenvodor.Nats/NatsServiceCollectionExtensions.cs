using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.Serializers.Json;

namespace Fenvodor.Nats;

/// <summary>Registers the process's one connection to the message server.</summary>
public static class NatsServiceCollectionExtensions
{
    /// <summary>The settings section: <c>Url</c> (credentials may ride in it) and <c>Name</c>.</summary>
    public const string Section = "Fenvodor:Nats";

    /// <summary>The server a process reaches when no <c>Fenvodor:Nats:Url</c> is set.</summary>
    public const string DefaultUrl = "nats://127.0.0.1:4222";

    /// <summary>
    /// Adds a singleton <see cref="INatsConnection"/> from <c>Fenvodor:Nats:*</c>. It serializes with the JSON
    /// registry, so records publish as JSON; raw payloads name their serializer.
    /// </summary>
    public static IServiceCollection AddFenvodorNats(this IServiceCollection services)
    {
        services.AddSingleton<INatsConnection>(provider =>
        {
            var section = provider.GetRequiredService<IConfiguration>().GetSection(Section);

            // The connection opens on first use and reconnects by itself; the container disposes it.
            return new NatsConnection(NatsOpts.Default with
            {
                Url = string.IsNullOrEmpty(section["Url"]) ? DefaultUrl : section["Url"]!,
                Name = string.IsNullOrEmpty(section["Name"]) ? AppDomain.CurrentDomain.FriendlyName : section["Name"]!,
                SerializerRegistry = NatsJsonSerializerRegistry.Default,
                LoggerFactory = provider.GetRequiredService<ILoggerFactory>(),
            });
        });

        return services;
    }
}
