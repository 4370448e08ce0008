/*
 * Turns one configured endpoint text into a host and an optional port, and answers false instead
 * of throwing on text it does not accept. Text in brackets must hold an address, text with exactly
 * one colon is split into host and port, and text with more colons must be a bare IPv6 address.
 */
using System;
using System.Linq;
using System.Net;
using Microsoft.Extensions.Logging;

namespace Fenvodor.Apim;

/// <summary>
/// An endpoint an upstream may not be on, as it is configured: a host name or an address,
/// with an optional port, such as 10.0.0.5:49152, [fd00::7]:49152 or fd00::7.
/// </summary>
public sealed record ProtectedEndpoint(string Host, int? Port)
{
    public static bool TryParse(string? text, out ProtectedEndpoint? endpoint)
    {
        endpoint = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string host;
        string? suffix = null;

        if (text.StartsWith('['))
        {
            var close = text.IndexOf(']', StringComparison.Ordinal);

            if (close < 0 || !IPAddress.TryParse(text.Substring(1, close - 1), out _))
            {
                return false;
            }

            host = text.Substring(1, close - 1);

            if (close + 1 < text.Length)
            {
                if (text[close + 1] != ':')
                {
                    return false;
                }

                // The suffix may be empty, as in "[fd00::7]:", and the port parse below then
                // rejects it.
                suffix = text[(close + 2)..];
            }
        }
        else if (text.Count(c => c == ':') == 1)
        {
            host = text.Substring(0, text.IndexOf(':', StringComparison.Ordinal));
            suffix = text[(host.Length + 1)..];
        }
        else
        {
            host = text;

            if (host.Contains(':', StringComparison.Ordinal) && !IPAddress.TryParse(host, out _))
            {
                return false;
            }
        }

        if (!IPAddress.TryParse(host, out _) && !IsName(host))
        {
            return false;
        }

        if (suffix is null)
        {
            endpoint = new ProtectedEndpoint(host, null);

            return true;
        }

        // NumberStyles.None rejects signs and spaces, so "+80" and " 80" fail, and port 0 fails
        // the range check.
        if (!int.TryParse(suffix, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port)
            || port is < 1 or > 65535)
        {
            return false;
        }

        endpoint = new ProtectedEndpoint(host, port);

        return true;
    }

    private static bool IsName(string host)
    {
        // Each dot-separated label needs 1 to 63 ASCII letters, digits, hyphens or underscores, so
        // a trailing dot leaves an empty label and fails.
        return host.Length <= 253
            && host.Split('.').All(label => label.Length is > 0 and <= 63
                && label.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));
    }
}
