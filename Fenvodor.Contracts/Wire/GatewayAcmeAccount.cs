namespace Fenvodor.Contracts.Wire;

/// <summary>A site's request for the ACME account it orders from <paramref name="Authority"/> with.</summary>
public sealed record GatewayAcmeAccountRequest(string Authority)
{
    /// <summary>The subject site <paramref name="enrolment"/> asks for accounts on.</summary>
    public static string SubjectFor(string enrolment) => $"fenvodor.site.{enrolment}.acme.account";
}

/// <summary>The ACME account: its P-256 key as PEM, and its URL.</summary>
public sealed record GatewayAcmeAccountReply
{
    /// <summary>The account's P-256 private key as PEM.</summary>
    public string? Key { get; init; }

    /// <summary>The account's URL at the authority.</summary>
    public string? Url { get; init; }
}
