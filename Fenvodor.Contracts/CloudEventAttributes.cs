using System.Globalization;
using System.Text;

namespace Fenvodor.Contracts;

/// <summary>CloudEvents attributes as the HTTP and NATS bindings carry them in headers.</summary>
public static class CloudEventAttributes
{
    /// <summary>
    /// The value made header-safe: a space, <c>"</c>, <c>%</c> and every character outside printable ASCII are
    /// percent-encoded as UTF-8.
    /// </summary>
    public static string Encoded(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.All(c => c is > ' ' and < '\x7f' and not '"' and not '%'))
        {
            return value;
        }

        var encoded = new StringBuilder(value.Length + 16);
        Span<byte> bytes = stackalloc byte[4];
        for (var index = 0; index < value.Length; index++)
        {
            var c = value[index];
            if (c is > ' ' and < '\x7f' and not '"' and not '%')
            {
                encoded.Append(c);
                continue;
            }

            // A surrogate pair is one character of four UTF-8 bytes; a lone surrogate is written as U+FFFD.
            var rune = Rune.TryGetRuneAt(value, index, out var read) ? read : Rune.ReplacementChar;
            index += rune.Utf16SequenceLength - 1;
            var length = rune.EncodeToUtf8(bytes);
            foreach (var b in bytes[..length])
            {
                encoded.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
        }

        return encoded.ToString();
    }

    /// <summary>The <c>source</c> of an event an API version received.</summary>
    public static string ApiVersionSource(string environmentUid, string projectUid, string apiUid, string versionUid) =>
        $"/environments/{environmentUid}/projects/{projectUid}/apis/{apiUid}/versions/{versionUid}";

    /// <summary>The <c>time</c> attribute: RFC 3339 in UTC.</summary>
    public static string Time(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
}
