using Fenvodor.Nats;

namespace Fenvodor.Apim;

/// <summary>
/// Where the subscription limits' shared counts are kept, one entry per key, written only against
/// the revision last read.
/// </summary>
public interface ILimitStore
{
    /// <summary>The counts stored under a key and their revision; <c>(null, 0)</c> when there are none.</summary>
    ValueTask<(LimitCounts? Counts, ulong Revision)> ReadAsync(string key, CancellationToken cancellationToken);

    /// <summary>
    /// Writes the counts over the given revision, revision 0 creating the entry. Returns the new
    /// revision, or null when another writer got there first.
    /// </summary>
    ValueTask<ulong?> TryWriteAsync(string key, LimitCounts counts, ulong revision, CancellationToken cancellationToken);
}
