using System.Globalization;

namespace Fenvodor.Contracts;

/// <summary>Reads the request sizes the hub writes, such as <c>512KB</c> or <c>10MB</c>.</summary>
public static class RequestSize
{
    private static readonly (string Unit, long Bytes)[] s_units =
        [("KB", 1L << 10), ("MB", 1L << 20), ("GB", 1L << 30), ("B", 1)];

    /// <summary>
    /// Reads a number of bytes, optionally followed by B, KB, MB or GB (1024-based, any case). Null, unreadable
    /// or not positive gives false, meaning no ceiling.
    /// </summary>
    public static bool TryParse(string? text, out long bytes)
    {
        bytes = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var number = text.Trim();
        long unit = 1;
        foreach (var (name, size) in s_units)
        {
            if (number.EndsWith(name, StringComparison.OrdinalIgnoreCase))
            {
                number = number[..^name.Length].TrimEnd();
                unit = size;
                break;
            }
        }

        if (!long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var count)
            || count <= 0 || count > long.MaxValue / unit)
        {
            return false;
        }

        bytes = count * unit;
        return true;
    }
}
