namespace Fenvodor.Apim;

/// <summary>The relay sender's timing. It is not bound to configuration.</summary>
public sealed class RelaySenderOptions
{
    /// <summary>How long a relayed call waits for its answer when its route sets no timeout of its own.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
}
