using System.Globalization;

namespace Fenvodor.Contracts.Wire;

/// <summary>The subjects a hub relays calls to a site gateway on.</summary>
public static class GatewayRelay
{
    /// <summary>Where the instances of site <paramref name="enrolment"/> take relayed calls, one of them answering.</summary>
    public static string SubjectFor(string enrolment) => $"fenvodor.site.{enrolment}.relay";

    /// <summary>
    /// What the reply subjects of hub instance <paramref name="instanceId"/> start with, under the site's own
    /// subjects so the site may publish there; a token is appended after a dot.
    /// </summary>
    public static string ReplyPrefix(string enrolment, int instanceId) =>
        string.Create(CultureInfo.InvariantCulture, $"fenvodor.site.{enrolment}.reply.{instanceId}");
}
