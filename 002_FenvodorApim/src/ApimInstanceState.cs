namespace Fenvodor.Apim;

/// <summary>
/// What this instance reports about itself: whether it counts limits alone, the last error it met,
/// and the calls each entrance took without a caller address. Safe to use from any thread.
/// </summary>
public sealed class ApimInstanceState(TimeProvider time)
{
    private readonly Lock _gate = new();
    private Dictionary<string, long> _withoutCaller = new(StringComparer.Ordinal);
    private volatile bool _countingAlone;
    private volatile ApimInstanceError? _lastError;

    /// <summary>Whether the subscription limits are counted by this instance alone, without the shared store.</summary>
    public bool CountingAlone
    {
        get => _countingAlone;
        set => _countingAlone = value;
    }

    /// <summary>The last error this instance met, or null when it met none.</summary>
    public ApimInstanceError? LastError => _lastError;

    /// <summary>Records an error, as the text the instance's status reports, with the time it occurred.</summary>
    public void Failed(string description) => _lastError = new ApimInstanceError(description, time.GetUtcNow());

    /// <summary>Counts one call that arrived on the entrance without a caller address.</summary>
    public void ArrivedWithoutCaller(string entrance)
    {
        lock (_gate)
        {
            _withoutCaller[entrance] = _withoutCaller.GetValueOrDefault(entrance) + 1;
        }
    }

    /// <summary>Takes the counts of calls without a caller address, by entrance, and starts counting again from zero.</summary>
    public IReadOnlyDictionary<string, long> TakeWithoutCaller()
    {
        lock (_gate)
        {
            var taken = _withoutCaller;
            _withoutCaller = new Dictionary<string, long>(StringComparer.Ordinal);

            return taken;
        }
    }

    /// <summary>Adds taken counts back, when what they were taken for did not complete.</summary>
    public void KeepWithoutCaller(IReadOnlyDictionary<string, long> counts)
    {
        ArgumentNullException.ThrowIfNull(counts);

        lock (_gate)
        {
            foreach (var (entrance, count) in counts)
            {
                _withoutCaller[entrance] = _withoutCaller.GetValueOrDefault(entrance) + count;
            }
        }
    }
}

/// <summary>An error an instance met: what it was, and when.</summary>
/// <param name="Description">The text the instance's status reports.</param>
/// <param name="OccurredAt">When the error occurred.</param>
public sealed record ApimInstanceError(string Description, DateTimeOffset OccurredAt);
