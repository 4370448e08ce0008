using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.KeyValueStore;
using Fenvodor.Nats;

namespace Fenvodor.Apim;

/// <summary>The hub's key-value `ILimitStore`: each consumer's counts are one `wk-limits` entry keyed NATS-safe.</summary>
public sealed class NatsLimitStore : ILimitStore
{
    private readonly INatsConnection _connection;
    private readonly Lock _gate = new();

    // The bucket opens lazily: the hub's control plane may come up before the platform has created it, so a faulted
    // or canceled lookup is forgotten and the next access retries - a hub whose control plane was down when the
    // replica started recovers without a restart.
    private Task<INatsKVStore> _bucket;

    /// <summary>Builds the store over the connection the hub already maintains for the control plane.</summary>
    public NatsLimitStore(INatsConnection connection) => _connection = connection;

    /// <inheritdoc />
    public async ValueTask<(LimitCounts Counts, ulong Revision)> ReadAsync(
        string key,
        CancellationToken cancellationToken)
    {
        var bucket = await BucketAsync(cancellationToken);
        var entry = await bucket.TryGetEntryAsync<byte[]>(key, serializer: NatsRawSerializer<byte[]>.Default, cancellationToken: cancellationToken);

        // A key the hub has never written, or whose entry was deleted, is the zero history - the first write then
        // creates it, and every later write is a checked update.
        if (!entry.Success)
        {
            return entry.Error is NatsKVKeyNotFoundException or NatsKVKeyDeletedException
                ? (null, 0)
                : throw entry.Error;
        }

        // An entry that exists without a value still yields its revision, so the next write
        // updates against it rather than attempting a create that would collide.
        return (entry.Value.Value is { } value ? LimitCounts.Parse(value) : null, entry.Value.Revision);
    }

    /// <inheritdoc />
    public async ValueTask<ulong?> TryWriteAsync(
        string key,
        LimitCounts counts,
        ulong revision,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(counts);

        var bucket = await BucketAsync(cancellationToken);

        // Revision 0 is what ReadAsync returns for a missing key; a create beaten by another
        // replica fails like a stale update, and both return null so the caller rereads.
        var result = revision == 0
            ? await bucket.TryCreateAsync(key, counts.ToUtf8(), serializer: NatsRawSerializer<byte[]>.Default, cancellationToken: cancellationToken)
            : await bucket.TryUpdateAsync(key, counts.ToUtf8(), revision, serializer: NatsRawSerializer<byte[]>.Default, cancellationToken: cancellationToken);

        if (result.Success)
        {
            return result.Value;
        }

        // A lost race refuses the write rather than failing; any other error - a dead connection, a deleted bucket -
        // surfaces to the caller.
        return result.Error is NatsKVCreateException or NatsKVWrongLastRevisionException
            ? null
            : throw result.Error;
    }

    private async Task<INatsKVStore> BucketAsync(CancellationToken cancellationToken)
    {
        Task<INatsKVStore> bucket;
        lock (_gate)
        {
            // Under the lock so concurrent first accesses share one lookup; an opened or
            // still-running lookup is reused, and only a faulted or canceled one is replaced.
            bucket = _bucket is { IsFaulted: false, IsCanceled: false }
                ? _bucket
                : (_bucket = LookupAsync());
        }

        // The caller's token cancels only its own wait, never the shared lookup, so one canceled
        // request does not cancel the bucket open for every other caller waiting on it.
        return await bucket.WaitAsync(cancellationToken);
    }

    // `wk-limits` is the platform's limit bucket; the lookup is bounded so a hub that starts without a platform
    // retries at its next access instead of holding this lookup open forever.
    private async Task<INatsKVStore> LookupAsync()
    {
        var context = new NatsKVContext(new NatsJSContext(_connection, new NatsJSOpts(_connection.Opts, domain: "hub")));
        using var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        return await context.GetStoreAsync("wk-limits", bounded.Token);
    }
}
