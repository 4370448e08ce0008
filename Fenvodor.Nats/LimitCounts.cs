using System.Text.Json;

namespace Fenvodor.Nats;

/// <summary>
/// One limit's shared counts as a store holds them: the current window, what the window before it counted, and
/// each instance's share of the current window.
/// </summary>
public sealed class LimitCounts
{
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);

    private LimitCounts(long window, long previous, IReadOnlyDictionary<string, long> by)
    {
        Window = window;
        Previous = previous;
        By = by;
        Total = by.Values.Sum();
    }

    /// <summary>The window counted, as the number of whole windows since the epoch.</summary>
    public long Window { get; }

    /// <summary>What all instances counted in the window before <see cref="Window"/>.</summary>
    public long Previous { get; }

    /// <summary>What all instances counted in <see cref="Window"/>.</summary>
    public long Total { get; }

    /// <summary>Each instance's share of <see cref="Window"/>.</summary>
    public IReadOnlyDictionary<string, long> By { get; }

    /// <summary>
    /// The stored counts with this instance's share of <paramref name="window"/> set to <paramref name="mine"/>.
    /// A stored window just behind becomes the previous one, with this instance's share of it replaced by
    /// <paramref name="minePrevious"/>; an older one is dropped. A stored window ahead is kept as it is. The result
    /// always holds an entry for <paramref name="instance"/>.
    /// </summary>
    public static LimitCounts Merge(LimitCounts? stored, string instance, long window, long previous, long mine, long minePrevious)
    {
        if (stored is not null && stored.Window > window)
        {
            return new(stored.Window, stored.Previous, new Dictionary<string, long>(stored.By) { [instance] = stored.By.GetValueOrDefault(instance) });
        }

        if (stored is not null && stored.Window == window)
        {
            return new(window, Math.Max(stored.Previous, previous), new Dictionary<string, long>(stored.By) { [instance] = mine });
        }

        var last = stored is not null && stored.Window == window - 1
            ? stored.Total - stored.By.GetValueOrDefault(instance) + minePrevious
            : 0;
        return new(window, Math.Max(previous, last), new Dictionary<string, long> { [instance] = mine });
    }

    /// <summary>Reads stored counts; anything unreadable reads as nothing counted, in window 0.</summary>
    public static LimitCounts Parse(byte[] utf8)
    {
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(utf8, s_json);
            if (stored is not null)
            {
                return new(stored.Window, stored.Previous, stored.By ?? new Dictionary<string, long>());
            }
        }
        catch (JsonException)
        {
        }

        return new(0, 0, new Dictionary<string, long>());
    }

    /// <summary>The counts as the store keeps them: <c>{"window":…,"previous":…,"by":{…}}</c>.</summary>
    public byte[] ToUtf8() => JsonSerializer.SerializeToUtf8Bytes(new Stored(Window, Previous, By), s_json);

    private sealed record Stored(long Window, long Previous, IReadOnlyDictionary<string, long>? By);
}
