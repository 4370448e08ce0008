namespace Fenvodor.Nats;

/// <summary>Reads a file of <c>NAME=value</c> lines.</summary>
public static class EnvironmentFile
{
    /// <summary>Whether two variable names are the same, ignoring case as Windows does.</summary>
    public static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The variables in order. Blank lines and lines starting with <c>#</c> are skipped, as are lines without a
    /// name before <c>=</c>; names and values are trimmed.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> Parse(IEnumerable<string> lines)
    {
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            var equals = line.IndexOf('=');
            if (line.Length == 0 || line[0] == '#' || equals <= 0)
            {
                continue;
            }

            yield return new(line[..equals].TrimEnd(), line[(equals + 1)..].TrimStart());
        }
    }
}
