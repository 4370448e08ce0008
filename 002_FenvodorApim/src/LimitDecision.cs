namespace Fenvodor.Apim;

/// <summary>A pass's answer at the moment it was taken.</summary>
/// <param name="Admit">Whether the pass may proceed.</param>
/// <param name="RetryAfterSeconds">Whole seconds to retry in, meaningful when refused.</param>
public readonly record struct LimitDecision(bool Admit, int RetryAfterSeconds)
{
    /// <summary>What every admission looks like, shared rather than built per pass.</summary>
    public static LimitDecision Admitted { get; } = new(true, 0);
}
