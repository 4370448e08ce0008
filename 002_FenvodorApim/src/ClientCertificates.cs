using System.Security.Cryptography.X509Certificates;

using Microsoft.AspNetCore.Http;

namespace Fenvodor.Apim;

/// <summary>
/// The client certificate an API version asks entrance callers to present: judged against the
/// gateway's trusted authorities, optionally narrowed to the version's.
/// </summary>
public sealed class ClientCertificates : IGatewayRule
{
    private readonly CertificateJudge _judge;

    public ClientCertificates(CertificateJudge judge)
    {
        _judge = judge;
    }

    /// <see cref="IGatewayRule.Counts"/>. A certificate refusal is policy, not abuse: a scanner
    /// out of certificates cannot present one, so counting it triggers nothing the rest of the
    /// IP blocking could not catch, and 403s from a firewall on the path would flood the tally.
    public bool Counts
    {
        get
        {
            return false;
        }
    }

    /// <see cref="IGatewayRule.JudgeGatewayAsync"/>.
    public ValueTask<GateRefusal> JudgeGatewayAsync(HttpContext context, Fenvodor.Contracts.Wire.RouteTable table)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(table);

        var certs = table.ClientCertificate;
        // Gateway-wide check: a null scope means any of the gateway's own authorities will do. A
        // missing setting, a null mode or "none" asks nothing, and a null result lets the call
        // through.
        return ValueTask.FromResult<GateRefusal>(certs != null && Asks(certs.Mode) ? Judge(context, table, certs.Mode!, null) : null);
    }

    /// <see cref="IGatewayRule.JudgeVersionAsync"/>.
    public ValueTask<GateRefusal> JudgeVersionAsync(HttpContext context, ServedApi target, Fenvodor.Contracts.GatewayRules rules)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(rules);

        // A version can only narrow it: it asks the same question of a smaller trust list.
        var certs = rules.ClientCertificate;
        // The version's mode decides on its own. A version asking "required" demands a certificate
        // even where the gateway asks "none".
        return ValueTask.FromResult<GateRefusal>(certs != null && Asks(certs.Mode) ? Judge(context, target.Table, certs.Mode!, certs.Authorities) : null);
    }

    /// <summary>
    /// What the entrance's TLS stack saw of a chain longer than the platform extract: the
    /// intermediates, without the leaf or the root (that is all RFC 9440 conveys).
    /// </summary>
    /// <returns>The intermediates, or <see langword="null"/> when the stack gave us none.</returns>
    public static X509Certificate2Collection IntermediatesOf(HttpContext context)
    {
        return context?.Features.Get<EntranceConnectionFeature>()?.ClientIntermediates;
    }

    /// <summary>
    /// Compared ordinally, so only the exact lowercase "none" turns the check off. Any other
    /// string, unknown ones included, asks for a certificate.
    /// </summary>
    private static bool Asks(string mode)
    {
        return mode != null && !string.Equals(mode, "none", StringComparison.Ordinal);
    }

    /// <summary>
    /// Judges the caller's certificate for a mode and a scope, where an empty scope is the whole
    /// gateway's authorities. The verdict is the shared <see cref="CertificateJudge"/>;
    /// only the refusal and its answer are policy.
    /// </summary>
    private GateRefusal Judge(HttpContext context, Fenvodor.Contracts.Wire.RouteTable table, string mode, string[] authorities)
    {
        var certificate = context.Connection.ClientCertificate;
        if (certificate == null)
        {
            // Only the exact mode "optional" lets a caller through without a certificate. Every
            // other asking mode refuses it as missing.
            return string.Equals(mode, "optional", StringComparison.Ordinal) ? null : s_missing;
        }

        // The scope, in whichever plane the authority is named in: a route's list is the gateway
        // authorities' names, or fingerprints a client can match directly.
        var refusal = _judge.Judge(certificate, IntermediatesOf(context), table.ClientCertificate?.Authorities ?? []).RefusalUnder(authorities);
        // The chain is always judged against the gateway's own authorities, or none when the table
        // names none, and the scope only narrows the outcome. Any refusal other than revoked or
        // expired, including a reason added to the judge later, answers as
        // "certificate_untrusted".
        return refusal switch
        {
            "certificate_revoked" => s_revoked,
            "certificate_expired" => s_expired,
            null => null,

            // not from this gateway, or not in this version's list.
            _ => s_untrusted,
        };
    }

    /// <summary>
    /// The refusals are shared instances, built once and handed to every refused call. All four
    /// answer 403.
    /// </summary>
    private static readonly GateRefusal s_missing = new GateRefusal(
        StatusCodes.Status403Forbidden,
        "certificate_missing",
        0
    );

    private static readonly GateRefusal s_untrusted = new GateRefusal(
        StatusCodes.Status403Forbidden,
        "certificate_untrusted",
        0
    );

    private static readonly GateRefusal s_expired = new GateRefusal(
        StatusCodes.Status403Forbidden,
        "certificate_expired",
        0
    );

    private static readonly GateRefusal s_revoked = new GateRefusal(
        StatusCodes.Status403Forbidden,
        "certificate_revoked",
        0
    );
}
