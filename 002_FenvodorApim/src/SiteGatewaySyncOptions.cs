namespace Fenvodor.Apim;

/// <summary>
/// How often a site instance asks the platform for its route tables.
/// </summary>
public sealed class SiteGatewaySyncOptions
{
    /// <summary>The time between two passes of the sync, counted from the end of one.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(30);
}
