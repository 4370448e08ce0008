namespace Fenvodor.Contracts;

/// <summary>The switches an API version's route metadata carries.</summary>
public static class ApiVersionSpec
{
    /// <summary>
    /// Whether the metadata turns <paramref name="key"/> (such as <c>fenvodor-forward-cookies</c>) on with
    /// <c>true</c>; absent means false.
    /// </summary>
    public static bool Forwards(IReadOnlyDictionary<string, string>? metadata, string key) =>
        metadata is not null && metadata.TryGetValue(key, out var value) && bool.TryParse(value, out var on) && on;
}
