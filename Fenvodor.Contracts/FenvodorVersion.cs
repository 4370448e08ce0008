using System.Reflection;

namespace Fenvodor.Contracts;

/// <summary>
/// The version the build stamped into the assemblies: the informational version ("2.0.1+abc") and,
/// where the build recorded one, when it was built.
/// </summary>
public static class FenvodorVersion
{
    public static string Product { get; } = ProductOf(typeof(FenvodorVersion).Assembly);

    /// <summary>The last write time of the assembly file; null where it cannot be read.</summary>
    public static DateTimeOffset? BuildTime { get; } = BuildTimeOf(typeof(FenvodorVersion).Assembly);

    private static string ProductOf(Assembly assembly)
    {
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // The part before '+' goes into a User-Agent, so it must stay an HTTP token.
        return string.IsNullOrWhiteSpace(version) || version.Split('+')[0].Any(c => c <= ' ' || "()<>@,;:\\\"/[]?={}".Contains(c))
            ? "0.0.0"
            : version;
    }

    private static DateTimeOffset? BuildTimeOf(Assembly assembly)
    {
        try
        {
            return string.IsNullOrEmpty(assembly.Location) ? null : new DateTimeOffset(File.GetLastWriteTimeUtc(assembly.Location), TimeSpan.Zero);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
