/*
 * Decides per partition key whether a call fits a sliding-window limit, keeping one LimitCounter
 * per key in memory. At the hub, a call is decided on local counts while its counter is quiet, and
 * write-behind pushes those counts to the shared ILimitStore every WriteEvery calls. Otherwise the
 * call reads the store's counts and writes its own increment against the revision it read,
 * retrying on conflict. Store work on a counter is serialized by its Store semaphore, and counter
 * fields are touched only under its Gate. A store failure makes the instance count alone for
 * AloneRetry, and a successful write ends that. At a site, every call is decided locally and
 * handed to SiteLimitStore.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using NATS.Client.Core;
using Fenvodor.Contracts;
using Fenvodor.Nats;

namespace Fenvodor.Apim;

/// <summary>Owns the counters subscription limits are decided on.</summary>
public sealed class SubscriptionLimiter(
    ILimitStore store,
    ApimInstanceState state,
    TimeProvider time,
    IOptions<ApimOptions> apim,
    IOptions<SubscriptionLimitOptions> options,
    ILogger<SubscriptionLimiter> logger,
    SiteLimitStore? site = null)
{
    public ValueTask<LimitDecision> AcquireAsync(string key, RateLimit limit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(limit);

        // At a site only the partition overload works, because AdmitAtSite needs the partition to
        // hand to the site store.
        if (site is not null)
        {
            throw new InvalidOperationException(
                $"The call of '{key}' names no subscription, and at a site a call is counted under the subscription its partition names, " +
                "which the platform checks before it shares the counts.");
        }

        return AtHubAsync(key, limit, cancellationToken);
    }

    public ValueTask<LimitDecision> AcquireAsync(LimitPartition partition, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(partition);

        if (site is not null)
        {
            var now = Now();

            return ValueTask.FromResult(AdmitAtSite(site, CounterOf(partition.Key, partition.Limit, now), partition, now));
        }

        return AtHubAsync(partition.Key, partition.Limit, cancellationToken);
    }

    private async ValueTask<LimitDecision> AtHubAsync(string key, RateLimit limit, CancellationToken cancellationToken)
    {
        var now = Now();
        var window = (long) limit.Window.TotalMilliseconds;
        var counter = CounterOf(key, limit, now);

        var write = false;
        bool shared;
        double estimate;
        long writeEvery;

        using (counter.Gate.EnterScope())
        {
            counter.LastUsed = now;
            counter.Roll(now / window);

            // Fraction is how far into its window now is: with a 60000 ms window and now % window
            // = 15000, it is 0.25.
            estimate = counter.Estimate(Fraction(now, window));

            // Refused calls are never counted, because the return comes before Mine is raised. For
            // example, a limit of 100 and an estimate of 99.2 give 100.2 > 100, so the call is
            // refused.
            if (estimate + 1 > limit.PermitLimit)
            {
                return Refuse(counter, limit, now);
            }

            writeEvery = WriteEvery(limit, counter.Counting);

            // The call goes to the store unless the instance is counting alone. It goes there when
            // the counter hasn't loaded the store's counts, or when admitting it would pass 75% of
            // the limit (a limit of 100 and an estimate of 74.5 give 75.5 > 75). It also goes
            // there when twice WriteEvery local calls are still unwritten.
            shared = !Alone(now) && (!counter.Loaded || estimate + 1 > QuietShare * limit.PermitLimit ||
                                     counter.Mine - counter.Written >= 2 * writeEvery);

            if (!shared)
            {
                counter.Mine++;

                // Writing is set under the gate, so at most one write-behind runs per counter. A
                // write starts once WriteEvery calls have piled up since the last one.
                if (!Alone(now) && !counter.Writing && counter.Mine - counter.Written >= writeEvery)
                {
                    counter.Writing = write = true;
                }
            }
        }

        if (write)
        {
            // Not awaited: the call is admitted without waiting for the write, which catches its
            // own store failures.
            _ = WriteBehindAsync(key, counter);
        }

        if (!shared)
        {
            return LimitDecision.Admitted;
        }

        return await DecideWithStoreAsync(key, counter, limit, cancellationToken);
    }

    private static LimitDecision AdmitAtSite(SiteLimitStore siteStore, LimitCounter counter, LimitPartition partition, long now)
    {
        var limit = partition.Limit;

        bool shared;

        using (counter.Gate.EnterScope())
        {
            counter.LastUsed = now;
            counter.Roll(now / counter.WindowMs);

            var estimate = counter.Estimate(Fraction(now, counter.WindowMs));

            if (estimate + 1 > limit.PermitLimit)
            {
                return Refuse(counter, limit, now);
            }

            // Unlike at the hub, the call is counted before shared is judged, and it is admitted
            // whichever way shared comes out.
            counter.Mine++;

            // The same quietness as at the hub, with the site store's counts in the estimate and the hub's confirmation in their place.
            shared = !counter.Loaded || estimate + 1 > QuietShare * limit.PermitLimit ||
                     counter.Mine - counter.Written >= WriteEvery(limit, counter.Counting);
        }

        siteStore.Add(partition, counter, shared);

        return LimitDecision.Admitted;
    }

    /// <summary>Seconds to back off after a refused call, from the same estimate the refusal was decided on.</summary>
    public static int RetryAfterSeconds(long previous, long current, int limit, long windowMs, long elapsedMs)
    {
        double milliseconds;

        // Solves for the elapsed fraction f at which previous×(1−f) + current + 1 reaches the
        // limit. If current still has room, this happens within the window. For example, limit 10,
        // current 4, previous 10, window 60000 and elapsed 15000 give shrinkage 0.5 and 15000 ms,
        // so 15 s. Otherwise the window must end first, and current becomes the previous count.
        // With limit 10, current 12 and elapsed 15000, shrinkage is 0.25, giving 45000 + 15000 ms,
        // so 60 s.
        if (current + 1 <= limit)
        {
            // The window's running ends once the windows behind it have shrunk by exactly the calls the call is allowed to bring it to.
            var shrinkage = previous <= 0 ? 0.0 : 1 - (double) (limit - 1 - current) / previous;
            milliseconds = Math.Max(0, shrinkage * windowMs - elapsedMs);
        }
        else
        {
            var shrinkage = 1 - (double) (limit - 1) / current;
            milliseconds = windowMs - elapsedMs + Math.Max(0, shrinkage * windowMs);
        }

        // Rounding to whole milliseconds first makes 15000.0000001 ms give 15 s rather than 16.
        // The result is at least 1, including when previous is 0.
        return (int) Math.Max(1, Math.Ceiling(Math.Round(milliseconds) / 1000));
    }

    /// <summary>How many calls may pass without a write of the counter.</summary>
    private static long WriteEvery(RateLimit limit, int counting)
    {
        // Integer division: a limit of 100 with Counting 3 gives 100/8 = 12, then 12/3 = 4. A
        // limit under 8 gives 1, which writes on every call.
        return Math.Max(1, limit.PermitLimit / 8 / Math.Max(1, counting));
    }

    private static double Fraction(long now, long windowMs)
    {
        return (double) (now % windowMs) / windowMs;
    }

    private long Now()
    {
        return time.GetUtcNow().ToUnixTimeMilliseconds();
    }

    private LimitCounter CounterOf(string key, RateLimit limit, long now)
    {
        Sweep(now);

        return _counters.GetOrAdd(key, static (_, window) => new LimitCounter(window), (long) limit.Window.TotalMilliseconds);
    }

    private bool Alone(long now)
    {
        // Counting alone lapses after AloneRetry even while the flag is still set, so the store is
        // tried again.
        return state.CountingAlone && now < Volatile.Read(ref _aloneUntil);
    }

    private static LimitDecision Refuse(LimitCounter counter, RateLimit limit, long now)
    {
        var window = (long) limit.Window.TotalMilliseconds;

        return new LimitDecision(false, RetryAfterSeconds(counter.Previous, counter.Others + counter.Mine, limit.PermitLimit, window, now % window));
    }

    private async ValueTask<LimitDecision> DecideWithStoreAsync(string key, LimitCounter counter, RateLimit limit, CancellationToken cancellationToken)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The budget covers both the semaphore wait and every read and write below. The caller's
        // own cancellation is linked in and propagates instead of falling back to local counts.
        budget.CancelAfter(options.Value.StoreBudget);

        try
        {
            await counter.Store.WaitAsync(budget.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogDebug("A call of {Key} waited {Budget} ms behind other calls of its subscription and is judged on this APIM instance's counts.", key, options.Value.StoreBudget.TotalMilliseconds);

            // A timed-out wait doesn't mark the instance alone, since the store itself didn't
            // fail.
            return DecideAlone(counter, limit);
        }

        try
        {
            var attempt = 0;

            while (attempt < MaxWriteAttempts)
            {
                (LimitCounts? current, var revision) = await store.ReadAsync(key, budget.Token);

                LimitCounts next;

                using (counter.Gate.EnterScope())
                {
                    var now = Now();
                    var window = (long) limit.Window.TotalMilliseconds;

                    // The store's window index may be ahead of this instance's clock, and rolling
                    // to the larger index puts both on the same window.
                    counter.Roll(Math.Max(now / window, current?.Window ?? 0));
                    counter.Adopt(current, _instance);

                    if (counter.Estimate(Fraction(now, window)) + 1 > limit.PermitLimit)
                    {
                        return Refuse(counter, limit, now);
                    }

                    // Proposes the store's counts with this instance's entry raised by one for
                    // this call. TryWriteAsync returns null if the revision moved, and the loop
                    // then reads again.
                    next = counter.Merge(current, _instance, counter.Mine + 1);
                }

                var written = await store.TryWriteAsync(key, next, revision, budget.Token);

                if (written is not null)
                {
                    using (counter.Gate.EnterScope())
                    {
                        counter.Counted(next, _instance);
                    }

                    Rejoin();

                    return LimitDecision.Admitted;
                }

                attempt++;
            }

            logger.LogDebug("A call of {Key} had {Attempts} writes of the shared counts refused over the revision it read and is judged on this APIM instance's counts.", key, MaxWriteAttempts);

            // After five lost races the call falls back to local counts without marking the
            // instance alone.
            return DecideAlone(counter, limit);
        }
        catch (Exception failure) when (failure is (NatsException or OperationCanceledException or TimeoutException) && !cancellationToken.IsCancellationRequested)
        {
            // The store was unreachable, or nothing was written before the budget ran out: the call is judged on this instance's counts rather than being held to an error.
            CountAlone(failure);

            return DecideAlone(counter, limit);
        }
        finally
        {
            // Released only here, after the wait above has succeeded; the earlier return leaves
            // before this try.
            counter.Store.Release();
        }
    }

    private async Task WriteBehindAsync(string key, LimitCounter counter)
    {
        try
        {
            // Not linked to any caller's token, because write-behind outlives the call that
            // started it.
            using var budget = new CancellationTokenSource(options.Value.StoreBudget);

            // Write-behind yields to a caller waiting on the store rather than queueing behind it.
            if (!await counter.Store.WaitAsync(0, CancellationToken.None))
            {
                return;
            }

            try
            {
                var attempt = 0;

                while (attempt < MaxWriteAttempts)
                {
                    (LimitCounts? current, var revision) = await store.ReadAsync(key, budget.Token);

                    LimitCounts next;

                    using (counter.Gate.EnterScope())
                    {
                        counter.Roll(Math.Max(Now() / counter.WindowMs, current?.Window ?? 0));
                        counter.Adopt(current, _instance);

                        // Unlike the shared path, nothing is added here: it only publishes calls
                        // already counted.
                        next = counter.Merge(current, _instance, counter.Mine);
                    }

                    var written = await store.TryWriteAsync(key, next, revision, budget.Token);

                    if (written is not null)
                    {
                        using (counter.Gate.EnterScope())
                        {
                            // Written only moves forward. If the counter rolled into another
                            // window during the write, the write's count isn't taken.
                            counter.Written = Math.Max(counter.Written, next.Window == counter.Window ? next.By[_instance] : 0);
                        }

                        Rejoin();

                        return;
                    }

                    attempt++;
                }
            }
            finally
            {
                counter.Store.Release();
            }
        }
        catch (Exception failure) when (failure is (NatsException or OperationCanceledException or TimeoutException))
        {
            CountAlone(failure);
        }
        finally
        {
            using (counter.Gate.EnterScope())
            {
                // Cleared whatever happened, including when every attempt lost, so the next call
                // past WriteEvery can start another write.
                counter.Writing = false;
            }
        }
    }

    private LimitDecision DecideAlone(LimitCounter counter, RateLimit limit)
    {
        using (counter.Gate.EnterScope())
        {
            var window = (long) limit.Window.TotalMilliseconds;
            var now = Now();

            counter.Roll(now / window);

            if (counter.Estimate(Fraction(now, window)) + 1 > limit.PermitLimit)
            {
                return Refuse(counter, limit, now);
            }

            counter.Mine++;

            return LimitDecision.Admitted;
        }
    }

    private void CountAlone(Exception failure)
    {
        var now = Now();

        // Until _aloneUntil, calls skip the store. After it, the next call that needs the store
        // tries it again.
        Volatile.Write(ref _aloneUntil, now + (long) options.Value.AloneRetry.TotalMilliseconds);
        state.CountingAlone = true;

        var warnedAt = Interlocked.Read(ref _warnedAt);

        // Warns at most once a minute. _warnedAt starts at long.MinValue / 2 so that now -
        // _warnedAt can't overflow, and the compare-exchange lets only one of several concurrent
        // failures log.
        if (now - warnedAt < s_warningInterval.TotalMilliseconds || Interlocked.CompareExchange(ref _warnedAt, now, warnedAt) != warnedAt)
        {
            return;
        }

        var reason = failure is OperationCanceledException or TimeoutException
            ? string.Create(CultureInfo.InvariantCulture, $"the message server didn't respond within {options.Value.StoreBudget.TotalMilliseconds:0} ms")
            : failure.Message;

        // Only a NatsException is attached; the as cast leaves timeouts and cancellations without
        // one.
        logger.LogWarning(
            failure as NatsException,
            "Subscription limits are counted by this APIM instance alone, because the shared counts couldn't be reached: {Reason}. " +
            "Until they can, each APIM instance allows a subscription its whole limit.",
            reason);
    }

    private void Rejoin()
    {
        if (!state.CountingAlone)
        {
            return;
        }

        state.CountingAlone = false;

        logger.LogInformation("Subscription limits are counted across the APIM instances again.");
    }

    /// <remarks>
    /// What's swept is only a counter with no write in flight that no call has used for two of its windows.
    /// </remarks>
    private void Sweep(long now)
    {
        var due = Interlocked.Read(ref _nextSweep);

        // The compare-exchange lets one caller sweep per interval. _nextSweep starts at 0, so the
        // first call sweeps.
        if (now < due || Interlocked.CompareExchange(ref _nextSweep, now + (long) s_sweepInterval.TotalMilliseconds, due) != due)
        {
            return;
        }

        foreach (var counter in _counters)
        {
            using (counter.Value.Gate.EnterScope())
            {
                // With a 60000 ms window, a counter last used 120000 ms ago stays, and one last
                // used 120001 ms ago is removed.
                if (counter.Value.Writing || now - counter.Value.LastUsed <= 2 * counter.Value.WindowMs)
                {
                    continue;
                }

                // Removed while the gate is held, so a call that marks the counter used can't slip in
                // between the judgement and the removal.
                _counters.TryRemove(counter);
            }
        }
    }

    private readonly ConcurrentDictionary<string, LimitCounter> _counters = new(StringComparer.Ordinal);
    /// <summary>
    /// This name is this instance's entry in the shared counts' By map.
    /// </summary>
    private readonly string _instance = apim.Value.InstanceName;

    private const double QuietShare = 0.75;

    private const int MaxWriteAttempts = 5;

    private long _aloneUntil;
    private long _warnedAt = long.MinValue / 2;
    private long _nextSweep;

    private static readonly TimeSpan s_warningInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan s_sweepInterval = TimeSpan.FromMinutes(1);
}
