namespace Fenvodor.Apim;

/// <summary>How a hostname and a wildcard or certificate for it are matched.</summary>
static class HostnameMatch
{
    /// <summary>The one-level wildcard that covers a hostname, or <c>null</c>.</summary>
    public static string? Wildcard(string name)
    {
        // "a.b.example.com" gives "*.b.example.com". A name starting with a dot gives null, since
        // its first dot sits at index 0.
        var indexOf = name.IndexOf('.');

        // A name with no dot in it can't be below a wildcard, and one ending in the separator is
        // the name itself with a trailing dot.
        return indexOf > 0 && indexOf < name.Length - 1
            ? string.Concat("*", name.AsSpan(indexOf))
            : null;
    }
}
