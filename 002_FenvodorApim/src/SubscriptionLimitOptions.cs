namespace Fenvodor.Apim;

/// <summary>
/// StoreBudget bounds one call's whole use of the shared counts: the wait behind other calls of its
/// subscription and every read and write.
/// </summary>
public sealed class SubscriptionLimitOptions
{
    /// <summary>How long a call waits for the shared counts before being decided on this APIM instance's alone.</summary>
    public TimeSpan StoreBudget { get; set; } = DefaultStoreBudget;

    public TimeSpan SiteBudget { get; set; } = TimeSpan.FromSeconds(2);

    public TimeSpan SiteBatchInterval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>How long after the shared store last failed it is tried again.</summary>
    public TimeSpan AloneRetry { get; set; } = TimeSpan.FromSeconds(5);

    public static TimeSpan DefaultStoreBudget { get; } = TimeSpan.FromMilliseconds(250);
}
