using System.Threading;
using Fenvodor.Nats;

namespace Fenvodor.Apim;

/// <summary>
/// One counter's view of fixed windows, this instance's share of what is counted, and the branch's.
/// </summary>
sealed class LimitCounter(long windowMs)
{
    /// <summary>The counter's own critical section.</summary>
    public readonly Lock Gate = new();

    /// <summary>Serialises the shared counter's reads and writes across this instance's paths.</summary>
    /// <remarks>Async lock, because the store stays out of the synchronised block: holding a lock across a
    /// network round trip would stall every request on the limit, not just the ones sharing a window.</remarks>
    public readonly SemaphoreSlim Store = new(1, 1);
    public readonly long WindowMs = windowMs;

    /// <summary>The current window.</summary>
    public long Window;

    /// <summary>What was counted into the window before the current one.</summary>
    public long Previous;

    /// <summary>This instance's count, this window.</summary>
    public long Mine;

    /// <summary>This instance's count in the window before the current one.</summary>
    /// <remarks>Kept apart from <see cref="Mine"/> because a write must submit the stored figures with this
    /// instance's own share replaced rather than swapped for what was loaded: another instance may have
    /// written since the load, and those writes belong in the figure.</remarks>
    public long MinePrevious;

    /// <summary>The highest count of this instance's own known to be written, so that a lossy adoption
    /// never lets a later write go backwards.</summary>
    public long Written;

    /// <summary>Other instances' share of the current window, as the last read or write reported it.</summary>
    public long Others;

    /// <summary>How many instances the last read reported as counting, minimum one.</summary>
    /// <remarks>One is the floor even with nothing recorded: being the instance counting is always one to
    /// count for.</remarks>
    public int Counting = 1;

    /// <summary>Whether the shared counter could have been approached on this counter's behalf.</summary>
    public bool Loaded;

    public bool Writing;

    public long LastUsed;

    /// <summary>The current window's count, with the previous window weighted by what remains of it.</summary>
    /// <param name="fraction">How far through the window this instant is, 0 to 1.</param>
    public double Estimate(double fraction) => Previous * (1 - fraction) + Others + Mine;

    /// <summary>Moves to a later window, discarding what predates the one before it.</summary>
    /// <remarks>A gap of more than one window has nothing to the immediate past, so the old current window
    /// is not carried over as if it were.</remarks>
    public void Roll(long window)
    {
        // A same or older window is ignored, so a late pass never rewinds the counter.
        if (window <= Window)
            return;

        if (window == Window + 1)
        {
            // With Others 30 and Mine 10, Previous becomes 40, and a quarter into the new window
            // Estimate weighs it as 30.
            Previous = Others + Mine;
            MinePrevious = Mine;
        }
        else
        {
            Previous = 0;
            MinePrevious = 0;
        }

        // Three things measured the same window: this instance's count, its write high-water, and what
        // others were thought to count to. The new window restarts all three or a pass scores against
        // the previous one's figures.
        Window = window;
        Mine = Written = Others = 0;
    }

    /// <summary>Adopts what the store held.</summary>
    /// <param name="stored">What the store held under the key, or null when nothing was stored.</param>
    /// <param name="instance">This instance.</param>
    /// <remarks>When the stored item has no entry for this instance, this instance is counted in addition
    /// to the instances it lists.</remarks>
    public void Adopt(LimitCounts? stored, string instance)
    {
        if (stored is null)
        {
            // Nothing stored leaves the figures as counted here, but marks the store as
            // approached.
            Loaded = true;
            return;
        }

        var own = stored.By.GetValueOrDefault(instance);
        // Example: By {a: 3, b: 4} and Total 7, seen by instance c: own 0, others 7, counting 3.
        Adopt(stored.Window, stored.Previous, own, stored.Total - own, stored.By.Count + (stored.By.ContainsKey(instance) ? 0 : 1));
    }

    /// <summary>Adopts so this instance's own share and the write high-water are never behind what is already here.</summary>
    /// <param name="window">The window the store was holding.</param>
    /// <param name="previous">Its count for the window before it.</param>
    /// <param name="mine">This instance's share within it.</param>
    /// <param name="others">The rest.</param>
    /// <param name="counting">The number of instances it reports as counting.</param>
    public void Adopt(long window, long previous, long mine, long others, int counting)
    {
        Loaded = true;

        // A stored window other than the current one is not adopted, even a later one. Only Loaded
        // changes.
        if (window != Window)
            return;

        // Taking maxima keeps a lagging read from lowering what was already counted here.
        Mine = Math.Max(Mine, mine);
        Written = Math.Max(Written, mine);
        Others = Math.Max(Others, others);
        Previous = Math.Max(Previous, previous);
        // A stored count of zero instances still counts this one.
        Counting = Math.Max(1, counting);
    }

    /// <summary>The stored figures with this instance's own share replaced by what is counted into it now.</summary>
    /// <param name="stored">Whatever the store holds, or null when nothing is stored.</param>
    /// <param name="instance">Which entry is this instance's.</param>
    /// <param name="mine">This instance's count, this window.</param>
    public LimitCounts Merge(LimitCounts? stored, string instance, long mine) =>
        LimitCounts.Merge(stored, instance, Window, Previous, mine, MinePrevious);

    /// <summary>Folds the store's after-write answer into what this instance counts.</summary>
    public void Counted(LimitCounts next, string instance)
    {
        // A write that landed outside the current window is counted into the previous one.
        if (next.Window != Window)
        {
            Previous += 1;
            return;
        }

        // This pass is counted locally whatever the store reports.
        Mine += 1;

        // Taking the running maximum rather than the write keeps a figure some other path recorded
        // higher, whoever happened to write last.
        Written = Math.Max(Written, next.By[instance]);
        // Indexing By throws when the written figures hold no entry for this instance.
        Others = Math.Max(Others, next.Total - next.By[instance]);
        Previous = Math.Max(Previous, next.Previous);
    }
}
