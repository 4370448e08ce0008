using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Fenvodor.Contracts;

namespace Fenvodor.Apim;

/// <summary>Counts calls per caller, so an API admits each caller only up to its permit in a window</summary>
public sealed class CallerLimiter
{
    /// <summary>The number of callers this instance keeps a call count for, a fixed ceiling so a flood of distinct callers can't grow the counts without bound.</summary>
    public const int DefaultCapacity = 100_000;

    // How often the counts are walked for ones not called lately enough to matter any more.
    private static readonly System.TimeSpan s_sweepInterval = System.TimeSpan.FromMinutes(1);

    // The sweep a new caller wins to find room, where the regular one's not yet due and the counts are at their ceiling — bounded below so a burst of new callers walks the counts once instead of once each.
    private static readonly System.TimeSpan s_fullSweepInterval = System.TimeSpan.FromSeconds(1);

    // At most one log line a minute however many requests hit the ceiling.
    private static readonly System.TimeSpan s_warningInterval = System.TimeSpan.FromMinutes(1);
    private readonly System.TimeProvider _time;
    private readonly ILogger<CallerLimiter> _logger;
    private readonly int _capacity;
    private readonly ConcurrentDictionary<CallerKey, CallerCount> _counts = new();

    // When the counts were last swept; half of long.MinValue, so the first sweep is due at once and the time since it can't overflow.
    private long _lastSweep = long.MinValue / 2;

    // When the ceiling was last logged.
    private long _warnedAt = long.MinValue / 2;

    /// <summary>Initialises a new instance of the <see cref="CallerLimiter"/> class.</summary>
    /// <param name="time"></param>
    /// <param name="logger"></param>
    public CallerLimiter(System.TimeProvider time, ILogger<CallerLimiter> logger)
        : this(time, logger, DefaultCapacity)
    {
    }

    internal CallerLimiter(System.TimeProvider time, ILogger<CallerLimiter> logger, int capacity)
    {
        _time = time;
        _logger = logger;
        _capacity = capacity;
    }

    /// <summary>How many callers are counted right now.</summary>
    public int Tracked => System.Threading.Volatile.Read(ref _tracked);

    // How many callers are counted.
    private int _tracked;

    /// <summary>Counts one call from <paramref name="caller"/> against the
    /// sliding window of <paramref name="limit"/>, and says whether it is
    /// admitted.</summary>
    /// <param name="scope">What spends the limit.</param>
    /// <param name="limit">The caller limit.</param>
    /// <param name="caller">The caller's address.</param>
    public LimitDecision Acquire(string scope, RateLimit limit, IPAddress caller)
    {
        System.ArgumentNullException.ThrowIfNull(scope);
        System.ArgumentNullException.ThrowIfNull(limit);
        System.ArgumentNullException.ThrowIfNull(caller);

        // Every time here is in Unix milliseconds, the unit the windows and idle checks are
        // measured in.
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();

        Sweep(now, s_sweepInterval);

        // The key holds the permit and the window, so a changed limit starts a fresh count rather
        // than spending from the old one.
        var key = CallerKey.Of(scope, limit, caller);
        var width = (long)limit.Window.TotalMilliseconds;

        CallerLimiter.CallerCount count;

        // The loop goes round again only when the sweep dropped the counter that was found; each
        // pass looks the caller up afresh.
        while (true)
        {
            if (!_counts.TryGetValue(key, out count))
            {
                if ((count = Track(key, now)) is null)
                {
                    // Sweeping left no room for this caller. The call is admitted without a count of its own rather than refused, and the log says the counts are full.
                    WarnFull(now);

                    return LimitDecision.Admitted;
                }
            }

            // The counter's lock makes a caller's read, check and increment one step. The sweep
            // takes the same lock before it drops a counter.
            lock (count)
            {
                // The sweep dropped this counter between the lookup and the lock; the next lookup finds a fresh entry, or room to make one.
                if (count.Dropped)
                {
                    continue;
                }

                count.LastUsed = now;

                count.Roll(now / width);

                // The milliseconds into the current window. With a 60000 ms window at 135000 ms,
                // the clock is in window 2, 15000 ms in. With 40 previous, 10 current and a permit
                // of 50, 40 × 0.75 + 10 + 1 = 41, so the call is admitted.
                var within = now % width;

                // The previous window's count weighs by how much of it the sliding window still covers.
                if ((count.Previous * (1d - ((double)within / width))) + count.Current + 1 > limit.PermitLimit)
                {
                    // A refused call leaves Current as it is, so refusals spend nothing from the
                    // permit.
                    return new(false, SubscriptionLimiter.RetryAfterSeconds(count.Previous, count.Current, limit.PermitLimit, width, within));
                }

                count.Current++;

                return LimitDecision.Admitted;
            }
        }
    }

    /// <summary>Files a counter for this caller, taking a place for it among
    /// those counted, and keeping the one already filed where another request
    /// filed one first.</summary>
    /// <returns>The counter filed under the key; null where a sweep leaves no
    /// room for another.</returns>
    private CallerCount? Track(CallerKey key, long now)
    {
        if (!TakePlace(now))
        {
            return null;
        }

        var fresh = new CallerCount(key.WindowMs);
        var filed = _counts.GetOrAdd(key, fresh);

        // The place taken for the losing counter is given back, so _tracked keeps matching the
        // entries.
        if (!ReferenceEquals(filed, fresh))
        {
            // Another request filed this caller a moment earlier, and its counter is the one the cache holds.
            System.Threading.Interlocked.Decrement(ref _tracked);
        }

        return filed;
    }

    /// <summary>Saves a place for another caller among those counted, or returns false where none is left.</summary>
    /// <remarks>A place is taken before the counter is filed, so the count never falls behind the entries.</remarks>
    private bool TakePlace(long now)
    {
        // The place is taken first and an overshoot is undone, so two threads can't both get the
        // last place.
        if (System.Threading.Interlocked.Increment(ref _tracked) <= _capacity)
        {
            return true;
        }

        System.Threading.Interlocked.Decrement(ref _tracked);

        // This sweep shares _lastSweep with the regular one, so running it also puts off the next
        // regular sweep.
        Sweep(now, s_fullSweepInterval);

        if (System.Threading.Interlocked.Increment(ref _tracked) <= _capacity)
        {
            return true;
        }

        System.Threading.Interlocked.Decrement(ref _tracked);

        return false;
    }

    /// <summary>Drops idle counters where the interval has come round; of two threads that reach it at once, one sweeps and the other leaves.</summary>
    private void Sweep(long now, System.TimeSpan interval)
    {
        // A thread whose exchange fails leaves at once rather than waiting for the sweep, so no
        // call is held up behind it.
        var last = System.Threading.Interlocked.Read(ref _lastSweep);

        if (now - last < interval.TotalMilliseconds)
        {
            return;
        }

        if (System.Threading.Interlocked.CompareExchange(ref _lastSweep, now, last) != last)
        {
            return;
        }

        foreach (var (key, count) in _counts)
        {
            lock (count)
            {
                // A counter idle for two of its windows counts nothing any more: both its windows have rolled out.
                if (now - count.LastUsed > 2 * count.WindowMs && _counts.TryRemove(new(key, count)))
                {
                    // TryRemove with the pair removes only this counter, never a newer one filed
                    // under the same key. The flag is set under the lock, so a request waiting on
                    // it sees the flag and looks the caller up again rather than counting on a
                    // counter no longer in the map.
                    count.Dropped = true;

                    System.Threading.Interlocked.Decrement(ref _tracked);
                }
            }
        }
    }

    /// <summary>Warns that the instance ran out of room to count another caller, at most once an interval.</summary>
    private void WarnFull(long now)
    {
        var last = System.Threading.Interlocked.Read(ref _warnedAt);

        if (now - last < s_warningInterval.TotalMilliseconds)
        {
            return;
        }

        if (System.Threading.Interlocked.CompareExchange(ref _warnedAt, now, last) != last)
        {
            return;
        }

        _logger.LogWarning(
            "This APIM instance keeps call counts for {Capacity} caller addresses, its most, so a caller it does not count yet is admitted without a caller limit until counts idle for two of their windows are dropped.",
            _capacity);
    }

    // A caller's count is kept per scope, per limit and per caller address; an IPv6 caller is counted by the address's first 64 bits.
    private readonly record struct CallerKey(string Scope, int PermitLimit, long WindowMs, bool IPv6, ulong Address)
    {
        /// <summary>The key a counter is kept under.</summary>
        /// <param name="scope">What spends the limit.</param>
        /// <param name="limit">The version's caller limit.</param>
        /// <param name="caller">The caller's address.</param>
        public static CallerKey Of(string scope, RateLimit limit, IPAddress caller)
        {
            var address = EntranceConnection.Normalized(caller);
            System.Span<byte> bytes = stackalloc byte[16];

            // Sixteen bytes hold either family; an IPv4 address fills the first four.
            address.TryWriteBytes(bytes, out _);

            // The IPv6 flag keeps an IPv4 number apart from an IPv6 prefix of the same value.
            if (address.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return new(scope, limit.PermitLimit, (long)limit.Window.TotalMilliseconds, false, BinaryPrimitives.ReadUInt32BigEndian(bytes));
            }
            else
            {
                // Only the first 8 bytes are kept, so 2001:db8::1 and 2001:db8::2 share one count.
                return new(scope, limit.PermitLimit, (long)limit.Window.TotalMilliseconds, true, BinaryPrimitives.ReadUInt64BigEndian(bytes));
            }
        }
    }

    /// <summary>The count a caller spends from: the current window's number and the counts of it and the one before.</summary>
    private sealed class CallerCount
    {
        public readonly long WindowMs;

        public long Window;

        public long Previous;

        public long Current;

        /// <summary>When a request last spent from this counter.</summary>
        public long LastUsed;

        /// <summary>True once the sweep has taken the counter from the map; a request that had found it looks the caller up again.</summary>
        public bool Dropped;

        /// <summary>Initialises a new instance of the <see cref="CallerCount"/> class.</summary>
        /// <param name="windowMs"></param>
        public CallerCount(long windowMs)
        {
            WindowMs = windowMs;
        }

        /// <summary>Moves the counts forward to <paramref name="window"/>: the current count becomes the previous one where the windows are adjacent, and both start over otherwise.</summary>
        /// <param name="window">The window the clock is in.</param>
        public void Roll(long window)
        {
            // A clock at or behind the counter's window changes nothing, so a step back never
            // resets a count.
            if (window <= Window)
            {
                return;
            }

            // Window 2 with 30 current, rolled to 3, gives 30 previous; rolled to 5 instead, both
            // counts are 0.
            Previous = window == Window + 1 ? Current : 0;
            Current = 0;
            Window = window;
        }
    }
}
