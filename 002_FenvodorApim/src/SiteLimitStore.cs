using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// Shares a site instance's subscription counts with the platform over the site's link, and folds the platform's
/// figures back into the counters the calls are decided on.
/// </summary>
/// <remarks>
///     A call is decided on the local counter and never waits on the link. Its counter is sent at once when the
///     call asked to share it, otherwise with the next batch, every <see cref="SubscriptionLimitOptions.SiteBatchInterval"/>.
///     One request is in flight at a time, within <see cref="SubscriptionLimitOptions.SiteBudget"/>; counters it
///     couldn't send go with the next one.
/// </remarks>
public sealed class SiteLimitStore(
    SiteLink link,
    IOptions<ApimOptions> apim,
    IOptions<SubscriptionLimitOptions> options,
    TimeProvider time,
    ILogger<SiteLimitStore> logger)
    : IHostedService
{
    /// <summary>The counters with calls the platform hasn't been sent yet, by partition key.</summary>
    readonly ConcurrentDictionary<string, (LimitPartition Partition, LimitCounter Counter)> _pending = new(StringComparer.Ordinal);

    /// <summary>Holds at most one signal to send at once; further ones are dropped, since one send takes them all.</summary>
    readonly Channel<bool> _now = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });

    readonly CancellationTokenSource _stopping = new();
    readonly string _instance = apim.Value.InstanceName;
    Task _running = Task.CompletedTask;
    bool _failing;

    /// <summary>Takes a call counted on <paramref name="counter"/> to the platform.</summary>
    /// <param name="shared">Whether to send it at once rather than with the next batch.</param>
    internal void Add(LimitPartition partition, LimitCounter counter, bool shared)
    {
        _pending[partition.Key] = (partition, counter);
        if (shared)
        {
            _now.Writer.TryWrite(true);
        }
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _running = RunAsync(_stopping.Token);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _stopping.CancelAsync();
        await _running.WaitAsync(cancellationToken);
    }

    async Task RunAsync(CancellationToken stopping)
    {
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                using (var batch = CancellationTokenSource.CreateLinkedTokenSource(stopping))
                {
                    batch.CancelAfter(options.Value.SiteBatchInterval);
                    try
                    {
                        await _now.Reader.ReadAsync(batch.Token);
                    }
                    catch (OperationCanceledException) when (!stopping.IsCancellationRequested)
                    {
                        // The batch interval elapsed.
                    }
                }

                if (!_pending.IsEmpty && !await SendAsync(stopping))
                {
                    // After a failure the next send waits out the interval, so calls asking to share
                    // don't hammer an unreachable platform.
                    await Task.Delay(options.Value.SiteBatchInterval, time, stopping);
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
    }

    /// <returns>Whether the platform answered.</returns>
    async Task<bool> SendAsync(CancellationToken stopping)
    {
        var sent = new Dictionary<string, (LimitPartition Partition, LimitCounter Counter, SiteLimitCount Count)>(StringComparer.Ordinal);
        foreach (var key in _pending.Keys)
        {
            if (_pending.TryRemove(key, out var entry))
            {
                using (entry.Counter.Gate.EnterScope())
                {
                    var partition = entry.Partition;
                    sent[key] = (partition, entry.Counter, new SiteLimitCount(key, partition.GatewayUid, partition.ApiUid, partition.SubscriptionUid,
                        partition.Limit, entry.Counter.Window, entry.Counter.Previous, entry.Counter.Mine, entry.Counter.MinePrevious));
                }
            }
        }

        SiteLinkAnswer<SiteLimitReply> answer;
        using (var budget = CancellationTokenSource.CreateLinkedTokenSource(stopping))
        {
            budget.CancelAfter(options.Value.SiteBudget);
            try
            {
                answer = await link.RequestAsync<SiteLimitRequest, SiteLimitReply>(SiteLimitRequest.SubjectFor(apim.Value.Enrolment!),
                    new SiteLimitRequest(_instance, sent.Values.Select(value => value.Count).ToArray()), budget.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or WireException && !stopping.IsCancellationRequested)
            {
                answer = new SiteLinkAnswer<SiteLimitReply>(default, null, ex is WireException ? ex.Message : $"no answer within {options.Value.SiteBudget.TotalMilliseconds:0} ms", true);
            }
        }

        if (answer.Reply is not { } reply)
        {
            // The counts go again with the next send, unless a newer call already put them back.
            foreach (var (key, value) in sent)
            {
                _pending.TryAdd(key, (value.Partition, value.Counter));
            }

            if (!_failing)
            {
                _failing = true;
                logger.LogWarning("The subscription counts of this site couldn't be shared with the platform ({Why}), so each call is decided on this APIM instance's counts until they can.",
                    answer.Code is null ? answer.Error : SiteGatewaySync.RefusedText(apim.Value.Enrolment!, "share the subscription counts", answer.Code, answer.Error));
            }

            return false;
        }

        if (_failing)
        {
            _failing = false;
            logger.LogInformation("The subscription counts of this site are shared with the platform again.");
        }

        var shares = reply.Counts.ToDictionary(share => share.Key, StringComparer.Ordinal);
        var now = time.GetUtcNow().ToUnixTimeMilliseconds();
        foreach (var (key, (_, counter, count)) in sent)
        {
            using (counter.Gate.EnterScope())
            {
                if (shares.TryGetValue(key, out var share))
                {
                    // If the platform is already in a later window, the counter follows it.
                    counter.Roll(Math.Max(now / counter.WindowMs, share.Window));
                    counter.Adopt(share.Window, share.Previous, share.Mine, share.Others, share.Counting);
                }
                else
                {
                    // A count the platform doesn't share is still taken: the counter stops asking.
                    counter.Adopt(null, _instance);
                }

                // What was sent is known to the platform, unless the window has rolled since.
                if (count.Window == counter.Window)
                {
                    counter.Written = Math.Max(counter.Written, count.Mine);
                }
            }
        }

        return true;
    }
}

/// <summary>A site instance's counts of its subscriptions' limits, for the platform to add up across the site.</summary>
/// <param name="Instance">The instance counting, by <see cref="ApimOptions.InstanceName"/>.</param>
public sealed record SiteLimitRequest(string Instance, SiteLimitCount[] Counts)
{
    /// <summary>Where the platform takes a site's counts: <c>fenvodor.site.{enrolment}.limits</c>.</summary>
    public static string SubjectFor(string enrolment) => $"fenvodor.site.{enrolment}.limits";
}

/// <summary>One subscription limit's counts at the instance. Windows are whole windows since the Unix epoch.</summary>
/// <param name="Key">The partition's <see cref="LimitPartition.Key"/>.</param>
/// <param name="Window">The current window.</param>
/// <param name="Previous">The count of the window before it, the whole site's as far as the instance knows.</param>
/// <param name="Mine">The instance's own count in the current window.</param>
/// <param name="MinePrevious">The instance's own count in the window before it.</param>
public sealed record SiteLimitCount(string Key, string GatewayUid, string ApiUid, string SubscriptionUid, RateLimit Limit,
    long Window, long Previous, long Mine, long MinePrevious);

/// <summary>The platform's figures, one for each count it shares.</summary>
public sealed record SiteLimitReply(SiteLimitShare[] Counts);

/// <summary>What the platform holds of one subscription limit across the site.</summary>
/// <param name="Key">The count's <see cref="SiteLimitCount.Key"/>.</param>
/// <param name="Window">The window the platform holds.</param>
/// <param name="Previous">The site's count of the window before it.</param>
/// <param name="Mine">The asking instance's share of the window.</param>
/// <param name="Others">The other instances' share of the window.</param>
/// <param name="Counting">How many instances count under the limit, the asking one included.</param>
public sealed record SiteLimitShare(string Key, long Window, long Previous, long Mine, long Others, int Counting);
