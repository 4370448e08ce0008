using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Fenvodor.Contracts;

/// <summary>The JSON settings the platform's documents are read and written with.</summary>
public static class FenvodorJson
{
    /// <summary>The hub's documents: web defaults (camelCase), with comments and trailing commas allowed.</summary>
    public static JsonSerializerOptions Lenient { get; } = ReadOnly(new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    });

    /// <summary>The reverse proxy's route and cluster configurations: web defaults with enums as names.</summary>
    public static JsonSerializerOptions ProxyConfiguration { get; } = ReadOnly(new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    });

    /// <summary>The contract of <typeparamref name="T"/> under <paramref name="options"/>.</summary>
    public static JsonTypeInfo<T> TypeInfo<T>(JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return (JsonTypeInfo<T>)options.GetTypeInfo(typeof(T));
    }

    private static JsonSerializerOptions ReadOnly(JsonSerializerOptions options)
    {
        options.TypeInfoResolver = new DefaultJsonTypeInfoResolver();
        options.MakeReadOnly();
        return options;
    }
}
