using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvodor.Nats;

namespace Fenvodor.Apim;

/// <summary>
///     The file configuration set at installation is written to. <see cref="Takes" /> decides what the
///     file grants a process, and <see cref="Refused" /> names what it must not.
/// </summary>
public static class GatewayEnvironmentFile
{
    /// <summary>
    ///     The file's name, inside the gateway's home directory. On Windows that is
    ///     <c>%ProgramData%\Fenvodor\gateway.env</c>, not beside the executable.
    /// </summary>
    public const string FileName = "gateway.env";

    /// <summary>The Windows home directory, when it is not where the executable is.</summary>
    public static string WindowsHome =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fenvodor");

    /// <summary>
    ///     Whether a variable is one the file may put in the environment: a setting of the gateway, of its
    ///     bridge or of its telemetry, its home, its ingest token or its addresses.
    /// </summary>
    /// <param name="name">The variable, in the form the chain looks it up by.</param>
    /// <returns>True when the file may grant it.</returns>
    public static bool Takes(string name) => s_taken.Any(taken => taken.EndsWith("__", StringComparison.Ordinal)
        ? Normalized(name).StartsWith(taken, StringComparison.OrdinalIgnoreCase)
        : EnvironmentFile.SameName(taken, name));

    /// <summary>The names among a set the file must not grant, each once, in order.</summary>
    /// <param name="names">The names.</param>
    /// <returns>Those refused.</returns>
    public static IReadOnlyList<string> Refused(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);

        // Duplicates are dropped by exact spelling; the first occurrence keeps its place.
        return names.Where(name => s_refused.Any(refused => EnvironmentFile.SameName(refused, name)))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    ///     The variables the file holds that <see cref="Apply" /> will not grant, in the file's order.
    /// </summary>
    public static IReadOnlyList<string> LeftOut(string path)
    {
        if (!File.Exists(path))
        {
            return Array.Empty<string>();
        }

        // The same test Apply uses minus the already-set check, so a name listed here is never
        // applied even when unset.
        return EnvironmentFile.Parse(File.ReadAllLines(path))
            .Select(variable => variable.Key)
            .Where(name => !Takes(name))
            .ToList();
    }

    /// <summary>Puts the variables the file may grant, and that are not already set, in the environment.</summary>
    /// <param name="path">The file's path; a file that is not there grants nothing.</param>
    /// <returns>The names it put in the environment, in the file's order.</returns>
    public static IReadOnlyList<string> Apply(string path)
    {
        if (!File.Exists(path))
        {
            return Array.Empty<string>();
        }

        var applied = new List<string>();
        foreach (var (name, value) in EnvironmentFile.Parse(File.ReadAllLines(path)))
        {
            // A variable already set to a non-empty value wins over the file; an empty one counts
            // as unset and is overwritten.
            if (Takes(name) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
            {
                Environment.SetEnvironmentVariable(name, value);
                applied.Add(name);
            }
        }

        return applied;
    }

    /// <summary>
    /// "Fenvodor:Apim:Port" becomes "Fenvodor__Apim__Port", so prefix entries match either
    /// separator.
    /// </summary>
    private static string Normalized(string name) => name.Replace(":", "__", StringComparison.Ordinal);

    /// <summary>
    /// Entries ending in "__" are prefixes and admit any name beneath them; the others must match a
    /// whole name.
    /// </summary>
    private static readonly string[] s_taken =
    [
        "Fenvodor__Apim__", "Fenvodor__Nats__", "Fenvodor__Telemetry__", "FENVODOR_HOME", "FENVODOR_INGEST_TOKEN",
        "ASPNETCORE_URLS"
    ];

    /// <summary>
    /// Compared with SameName, the same comparison exact entries of the taken list use.
    /// </summary>
    private static readonly string[] s_refused = ["PATH", "SSL_CERT_FILE"];
}
