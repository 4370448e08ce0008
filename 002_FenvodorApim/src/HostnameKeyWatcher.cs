using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.KeyValueStore;
using Fenvodor.Contracts;
using Fenvodor.Nats;

namespace Fenvodor.Apim;

/// <summary>
/// Relays a bucket's records, one hostname per key, to whatever holds the answer to them, reopening the
/// watch after every failure and keeping what it holds until the store produces a new one.
/// </summary>
public abstract class HostnameKeyWatcher<T> : BackgroundService where T : notnull
{
    private readonly INatsConnection _nats;
    private readonly string _prefix;
    private readonly ILogger _logger;

    /// <summary>Names what this watch relays, for its logs.</summary>
    protected abstract string What { get; }

    /// <summary>Holds the value a record stores under the hostname.</summary>
    protected abstract void Hold(string hostname, T value);

    /// <summary>Forgets a hostname's answer, whether by a deletion or a purge.</summary>
    protected abstract void Drop(string hostname);

    /// <summary>Whatever the holder keeps of the relayed answers, in any order.</summary>
    protected abstract IEnumerable<string> Held();

    /// <summary>Marks the replay the bucket holds as read, once the watch has caught up with it.</summary>
    protected abstract void Replayed();

    /// <summary>Watches the keys under the prefix through the given connection.</summary>
    protected HostnameKeyWatcher(INatsConnection connection, string prefix, ILogger logger)
    {
        _nats = connection;
        _prefix = prefix;
        _logger = logger;
    }

    /// <inheritdoc />
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => NatsLoop.RunForeverAsync(WatchAsync, ReportEnded, NatsLoop.MinimumRetry, NatsLoop.MaximumRetry, stoppingToken);

    private async Task WatchAsync(CancellationToken stop)
    {
        // The bucket lives in the hub's JetStream domain.
        var js = new NatsJSContext(_nats, new NatsJSOpts(_nats.Opts, domain: "hub"));
        // Each attempt opens the store again and starts a fresh replay with its own seen set and
        // replaying flag.
        var store = await new NatsKVContext(js).GetStoreAsync("wk-apim", stop);

        // What the bucket's replay has held by the time it is read: the set this attempt keeps.
        // The idle heartbeat lets a connection that died silently be noticed.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var replaying = true;

        var options = new NatsKVWatchOpts
        {
            IdleHeartbeat = KeyValueWatch.Heartbeat,
            // A bucket with nothing to replay closes the replay at once: everything the cache
            // holds beyond what was seen went away with the outage before it.
            OnNoData = _ =>
            {
                replaying = false;
                KeepOnly(seen);
                Replayed();
                return ValueTask.FromResult(false);
            },
        };

        // The * wildcard matches exactly one token after the prefix.
        await foreach (var entry in KeyValueWatch.FollowAsync<T>(store, _prefix + "*", options, stop))
        {
            // The prefix is cut off before decoding; the filter guarantees the key starts with it.
            if (!TryHostname(entry.Key[_prefix.Length..], out var hostname))
            {
                _logger.LogWarning("The key '{Key}' is ignored because it names no hostname.", entry.Key);
                continue;
            }

            // Deleted and unreadable names are added too, so the catch-up sweep drops neither. A
            // deleted name is already dropped, and an unreadable one keeps its old answer.
            seen.Add(hostname);

            if (entry.Operation is NatsKVOperation.Del or NatsKVOperation.Purge)
            {
                Drop(hostname);
            }
            else if (entry.Error is not null || entry.Value is null)
            {
                // Nothing's there to hold; the holder keeps whatever it answered with already.
                _logger.LogWarning(entry.Error, "The {What} of {Hostname} at revision {Revision} could not be read, so the gateway keeps what it held.",
                    What, hostname, entry.Revision);
            }
            else
            {
                Hold(hostname, entry.Value);
            }

            // Delta 0 marks the last record of the replay. After it the sweep never runs again in
            // this attempt, and later names only update the holder.
            if (replaying && entry.Delta == 0)
            {
                replaying = false;
                // The sweep runs before Replayed, so the holder is marked read only once stale
                // names are gone.
                KeepOnly(seen);
                Replayed();
            }
        }
    }

    private static bool TryHostname(string segment, [NotNullWhen(true)] out string? hostname)
    {
        hostname = null;

        if (segment.Length == 0)
        {
            return false;
        }

        try
        {
            hostname = KeyEncoding.Decode(segment);
            // A segment that decodes to an empty name is refused as well.
            return hostname.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The loop's notice of a watch that ended and of one that failed: both leave the holder
    /// as it is and reconnect in <paramref name="wait"/>.
    /// </summary>
    private void ReportEnded(Exception? failure, TimeSpan wait)
    {
        if (failure is null)
        {
            _logger.LogWarning("The reading of the {What} ended; the gateway reads them again in {Backoff} ms and keeps what it holds.",
                What, wait.TotalMilliseconds);
        }
        else
        {
            _logger.LogWarning(failure, "The {What} could not be read; the gateway reads them again in {Backoff} ms and keeps what it holds.",
                What, wait.TotalMilliseconds);
        }
    }

    /// <summary>Drops what the previous attempt held that this one's replay ended without naming.</summary>
    private void KeepOnly(HashSet<string> hostnames)
    {
        // ToArray takes a snapshot of Held first, because Drop changes the collection being
        // enumerated.
        foreach (var hostname in Held().Where(hostname => !hostnames.Contains(hostname)).ToArray())
        {
            Drop(hostname);
        }
    }
}
