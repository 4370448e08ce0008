using System.Globalization;

namespace Fenvodor.Contracts.Wire;

/// <summary>
/// What a hub APIM instance reports of itself: its product version, entrances, the tables it holds, the
/// certificates it serves, its last error, whether it counts limits alone, and its calls without a caller.
/// </summary>
public sealed record ApimInstanceStatus(
    string Product,
    ApimInstanceEntrance[] Entrances,
    ApimInstanceTable[] Held,
    ApimInstanceCertificate[] Certificates,
    string? LastError,
    DateTimeOffset? LastErrorAt,
    bool CountingAlone,
    long TotalActivity,
    DateTimeOffset? BuildTime)
{
    /// <summary>The subject instance <paramref name="instanceId"/> reports on.</summary>
    public static string SubjectFor(int instanceId) =>
        string.Create(CultureInfo.InvariantCulture, $"fenvodor.apim.status.{instanceId}");
}

/// <summary>A gateway's table an instance holds: its revision, and why it is not served (null when it is).</summary>
public sealed record ApimInstanceTable(string Gateway, string GatewayUid, long Revision, string? Reason);

/// <summary>An entrance an instance listens on, and whether it knows its callers' addresses.</summary>
public sealed record ApimInstanceEntrance(string Name, string Url, bool CallerAddressKnown);

/// <summary>A certificate an instance serves, by hostname and fingerprint, with its dates where known.</summary>
public sealed record ApimInstanceCertificate(string Hostname, string Fingerprint)
{
    /// <summary>When the certificate expires.</summary>
    public DateTimeOffset? NotAfter { get; init; }

    /// <summary>When its renewal is due.</summary>
    public DateTimeOffset? RenewFrom { get; init; }
}
