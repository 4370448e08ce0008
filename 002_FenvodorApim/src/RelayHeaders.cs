using System.Collections.Frozen;
using System.Text;
using Microsoft.Extensions.Primitives;
using NATS.Client.Core;

namespace Fenvodor.Apim;

/// <summary>
/// What a caller's own headers are allowed to be when they travel on NATS.
/// </summary>
/// <remarks>
/// A request is relayed by republishing it, and its headers with it. Headers that only
/// make sense between two machines, or that name a caller's address or certificate, are
/// kept out of the block.
/// </remarks>
public static class RelayHeaders
{
    /// <summary>
    /// Headers that speak between two machines and are wrong when repeated to the next one.
    /// </summary>
    /// <remarks>
    /// Forwarding addresses and client certificates here would be a trap rather than a
    /// feature: a host further on could honor them over what it actually saw.
    /// </remarks>
    private static readonly FrozenSet<string> s_neverRelayed = FrozenSet.Create(
        StringComparer.OrdinalIgnoreCase,
        "Connection",
        "Keep-Alive",
        "Proxy-Connection",
        "TE",
        "Trailer",
        "Transfer-Encoding",
        "Upgrade",
        "Proxy-Authenticate",
        "Proxy-Authorization",
        "Host",
        "Content-Length",
        "Forwarded",
        "X-Real-Ip",
        "CF-Connecting-IP",
        "True-Client-IP",
        "X-Client-Cert",
        "X-Client-Cert-Chain",
        "X-SSL-Client-Cert",
        "SSL-Client-Cert",
        "X-ARR-ClientCert");

    /// <summary>
    /// The bytes a block holds beyond its headers: the version line and the closing blank line.
    /// </summary>
    private static readonly int s_blockBytes = Encoding.ASCII.GetByteCount("NATS/1.0\r\n\r\n");

    /// <summary>
    /// Whether a header may be written into a block that travels the Bus.
    /// </summary>
    public static bool Travels(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Names compare case-insensitively, as HTTP header names do. The prefix checks catch every
        // X-Forwarded- variant, and a caller's own headers can never supply a Fenvodor-Relay- or
        // Nats- header.
        return !s_neverRelayed.Contains(name)
            && !name.StartsWith("X-Forwarded-", StringComparison.OrdinalIgnoreCase)
            && !name.StartsWith("Fenvodor-Relay-", StringComparison.OrdinalIgnoreCase)
            && !name.StartsWith("Nats-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds a caller's headers to a block about to travel, those it carries.
    /// </summary>
    public static void Add(NatsHeaders into, IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers)
    {
        ArgumentNullException.ThrowIfNull(into);
        ArgumentNullException.ThrowIfNull(headers);

        foreach (var (name, values) in headers)
        {
            if (Travels(name))
            {
                // Appending rather than assigning keeps every value when the input names a header
                // more than once.
                Append(into, name, values.ToArray());
            }
        }
    }

    /// <summary>
    /// Adds values to a header of a block, after any values it already holds.
    /// </summary>
    public static void Append(NatsHeaders into, string name, StringValues values)
    {
        ArgumentNullException.ThrowIfNull(into);

        // Values already in the block stay ahead of the new ones.
        into[name] = into.TryGetValue(name, out var existing)
            ? StringValues.Concat(existing, values)
            : values;
    }

    /// <summary>
    /// The number of bytes a block takes when written, with a line for each value of each header.
    /// </summary>
    public static int SizeOf(NatsHeaders headers)
    {
        ArgumentNullException.ThrowIfNull(headers);

        // This is 12 bytes: the 10-byte version line with its CRLF, plus the closing CRLF.
        var size = s_blockBytes;
        foreach (var (name, values) in headers)
        {
            foreach (var value in values)
            {
                // Each value is its own "name: value" line, with two bytes for the colon and space
                // and two for the CRLF. Accept with a/b adds 6 + 2 + 3 + 2 = 13, so a block
                // holding only that header takes 25. A null value counts as empty.
                size += Encoding.UTF8.GetByteCount(name) + 2 + Encoding.UTF8.GetByteCount(value ?? string.Empty) + 2;
            }
        }

        return size;
    }
}
