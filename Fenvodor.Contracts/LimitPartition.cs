using System.Globalization;
using System.Text;

namespace Fenvodor.Contracts;

/// <summary>
/// The calls one subscription makes to one API on one gateway, counted under one limit.
/// </summary>
public sealed record LimitPartition(string GatewayUid, string ApiUid, string SubscriptionUid, RateLimit Limit)
{
    /// <summary>
    /// The partition's key in <c>wk-limits</c>: the encoded uids and the limit, such as
    /// <c>gw1.api1.sub1.100per60000ms</c>. The limit is part of it, so a changed permit or window never adopts
    /// the old counts.
    /// </summary>
    public string Key =>
        string.Create(CultureInfo.InvariantCulture, $"{TokenOf(GatewayUid)}.{TokenOf(ApiUid)}.{TokenOf(SubscriptionUid)}.{Limit.PermitLimit}per{(long)Limit.Window.TotalMilliseconds}ms");

    /// <summary>The partition's name, whatever its limit: <c>gateway/api/subscription</c>.</summary>
    public static string NameOf(string gatewayUid, string apiUid, string subscriptionUid) =>
        $"{gatewayUid}/{apiUid}/{subscriptionUid}";

    // One key token: [-_A-Za-z0-9] stay, every other byte of the UTF-8 text is =XX, and empty is "=".
    private static string TokenOf(string uid)
    {
        if (uid.Length == 0)
        {
            return "=";
        }

        if (uid.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            return uid;
        }

        var token = new StringBuilder(uid.Length * 3);
        foreach (var b in Encoding.UTF8.GetBytes(uid))
        {
            if (char.IsAsciiLetterOrDigit((char)b) || b is (byte)'-' or (byte)'_')
            {
                token.Append((char)b);
            }
            else
            {
                token.Append('=').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
        }

        return token.ToString();
    }
}
