namespace Fenvodor.Contracts.Wire;

/// <summary>A dns-01 TXT <paramref name="Value"/> a site asks the platform to publish for <paramref name="Hostname"/>, or to remove.</summary>
public sealed record GatewayDnsChallengeRequest(string Hostname, string Value)
{
    /// <summary>The subject site <paramref name="enrolment"/> asks to publish a record on.</summary>
    public static string PresentSubjectFor(string enrolment) => $"fenvodor.site.{enrolment}.dns01.present";

    /// <summary>The subject site <paramref name="enrolment"/> asks to remove a record on.</summary>
    public static string CleanupSubjectFor(string enrolment) => $"fenvodor.site.{enrolment}.dns01.cleanup";
}

/// <summary>Whether the platform sees the record published, and its sentence when it can't publish it.</summary>
public sealed record GatewayDnsChallengeReply
{
    /// <summary>Whether the record is seen published.</summary>
    public bool Seen { get; init; }

    /// <summary>Why the record is not published.</summary>
    public string? Sentence { get; init; }
}
