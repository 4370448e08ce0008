using System.Buffers;
using System.Text.Json;
using Fenvodor.Contracts;
using NATS.Client.Core;
using NATS.Client.KeyValueStore;

namespace Fenvodor.Nats;

/// <summary>Follows a bucket's JSON records.</summary>
public static class KeyValueWatch
{
    /// <summary>The idle heartbeat a watch asks for, so a connection that died silently is noticed.</summary>
    public static TimeSpan Heartbeat { get; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Replays the keys matching <paramref name="keyFilter"/> and follows their changes, decoding each value with
    /// <see cref="FenvodorJson.Lenient"/>. A value that does not decode arrives with <c>Error</c> set rather than
    /// as an exception; deletions and purges arrive without a value.
    /// </summary>
    public static IAsyncEnumerable<NatsKVEntry<T>> FollowAsync<T>(
        INatsKVStore store,
        string keyFilter,
        NatsKVWatchOpts opts,
        CancellationToken ct)
        where T : notnull
        => store.WatchAsync(keyFilter, LenientJson<T>.Instance, opts, ct);

    /// <summary>
    /// Decodes with all of the options: NATS's own JSON serializer reads without their comment and trailing-comma
    /// settings. The client reports what this throws as the entry's error.
    /// </summary>
    private sealed class LenientJson<T> : INatsDeserialize<T>
    {
        public static readonly LenientJson<T> Instance = new();

        public T? Deserialize(in ReadOnlySequence<byte> buffer) => buffer.IsEmpty
            ? default
            : JsonSerializer.Deserialize<T>(buffer.IsSingleSegment ? buffer.FirstSpan : buffer.ToArray(), FenvodorJson.Lenient);
    }
}
