namespace Fenvodor.Contracts.Wire;

/// <summary>
/// A site's order of a serving certificate for <paramref name="Hostname"/>: its PEM certificate request, and
/// the chain it obtained itself when it reports one.
/// </summary>
public sealed record GatewayCertificateOrderRequest(string Hostname, string Request, string? Chain = null)
{
    /// <summary>The subject site <paramref name="enrolment"/> orders certificates on.</summary>
    public static string SubjectFor(string enrolment) => $"fenvodor.site.{enrolment}.certificate.order";
}

/// <summary>
/// The platform's answer to a certificate order: the chain once signed, when to renew, the authority the site
/// orders from itself, and the order's state, sentence and next attempt.
/// </summary>
public sealed record GatewayCertificateOrderReply
{
    /// <summary>The signed PEM chain, leaf first; null while there is none.</summary>
    public string? Chain { get; init; }

    /// <summary>When the certificate's renewal is due.</summary>
    public DateTimeOffset? RenewFrom { get; init; }

    /// <summary>The ACME authority the site orders from itself; null while the platform orders.</summary>
    public SiteAuthority? OrderAt { get; init; }

    /// <summary>The order's state.</summary>
    public string? State { get; init; }

    /// <summary>The order's state told in a sentence.</summary>
    public string? Sentence { get; init; }

    /// <summary>When the order is tried again.</summary>
    public DateTimeOffset? NextAttempt { get; init; }
}

/// <summary>
/// A site's order of the client certificate an API's upstream is shown: the gateway, project and API it is for
/// and the PEM certificate request. Answered with a <see cref="GatewayCertificateOrderReply"/>.
/// </summary>
public sealed record GatewayClientCertificateOrderRequest(string GatewayUid, string ProjectUid, string ApiUid, string Request)
{
    /// <summary>The subject site <paramref name="enrolment"/> orders client certificates on.</summary>
    public static string SubjectFor(string enrolment) => $"fenvodor.site.{enrolment}.clientcertificate.order";
}
