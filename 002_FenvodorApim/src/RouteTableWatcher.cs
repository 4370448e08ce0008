using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.KeyValueStore;
using Fenvodor.Contracts.Wire;
using Fenvodor.Nats;

namespace Fenvodor.Apim;

/// <summary>
/// Reads the route tables of the gateways the APIM instance hosts from the message server,
/// saves them to files and serves them. It starts with the saved tables, replays the bucket
/// and then follows its changes, and it stops serving a gateway whose table is deleted or
/// no longer in the bucket.
/// </summary>
public sealed class RouteTableWatcher(
	INatsConnection connection,
	ServedRouteTables served,
	RouteTableFiles files,
	ApimInstanceState state,
	ILogger<RouteTableWatcher> logger)
	: BackgroundService
{
	/// <inheritdoc />
	public override Task StartAsync(CancellationToken cancellationToken)
	{
		// The instance keeps serving what it served before it stopped, until the
		// platform's own copies arrive.
		var saved = files.LoadAll();

		// With no saved files, nothing is served or published until the replay delivers tables.
		if (saved.Count > 0)
		{
			served.SetAll(saved.Values);

			if (logger.IsEnabled(LogLevel.Information))
			{
				logger.LogInformation(
					"The gateway serves the saved route tables of the gateways {Gateways} until the platform's copies arrive.",
					string.Join(", ", saved.Values.Select(table => table.Gateway)));
			}

			served.Publish();
		}

		// The saved tables are in place before the base class starts ExecuteAsync.
		return base.StartAsync(cancellationToken);
	}

	/// <inheritdoc />
	protected override Task ExecuteAsync(CancellationToken stoppingToken)
		=> NatsLoop.RunForeverAsync(WatchAsync, ReportEnded, NatsLoop.MinimumRetry, NatsLoop.MaximumRetry, stoppingToken);

	private async Task WatchAsync(CancellationToken stop)
	{
		var context = new NatsJSContext(connection, new NatsJSOpts(connection.Opts, domain: "hub"));
		var store = await new NatsKVContext(context).GetStoreAsync("wk-apim", stop);

		// The ids the bucket holds; once the replay ends, the instance stops serving the
		// gateways whose tables are no longer there.
		var seen = new HashSet<string>(StringComparer.Ordinal);
		// These are local, so each retry replays the bucket from the start with an empty set.
		var replaying = true;
		var watchOptions = new NatsKVWatchOpts
		{
			IdleHeartbeat = KeyValueWatch.Heartbeat,
			OnNoData = _ =>
			{
				// Everything that was in the bucket has been read.
				replaying = false;
				KeepOnly(seen);

				return ValueTask.FromResult(false);
			}
		};

		logger.LogInformation("The gateway is reading the route tables from the platform.");
		logger.LogDebug("The gateway watches the route tables in the bucket {Bucket}.", "wk-apim");

		// Watching continues with the deliveries of the table that follow the replay; each
		// one is the whole table of one gateway.
		await foreach (var entry in KeyValueWatch.FollowAsync<RouteTable>(
			store, "routetable.*", watchOptions, stop))
		{
			// The gateway ID is the key after the "routetable." prefix.
			var gateway = entry.Key["routetable.".Length..];

			// The file holding the table is named by the id, so an id that can't be a
			// file name is skipped.
			if (!RouteTableFiles.IsFileName(gateway))
			{
				logger.LogWarning(
					"The route table '{Key}' is ignored because its gateway ID cannot be a file name.", entry.Key);

				continue;
			}

			// Deleted IDs are recorded too; their tables are already removed, so KeepOnly has
			// nothing left to remove for them.
			seen.Add(gateway);

			// A purge or a delete removes the APIs of the gateway of the table.
			if (entry.Operation is NatsKVOperation.Del or NatsKVOperation.Purge)
			{
				Remove(gateway);
			}
			else if (entry.Error is not null || entry.Value is null)
			{
				// The instance keeps the table it had.
				logger.LogWarning(
					entry.Error,
					"The route table '{Key}' at revision {Revision} could not be read, so the gateway keeps serving the previous one.",
					entry.Key, entry.Revision);
			}
			else
			{
				// The bucket's revision replaces any revision the stored value holds.
				var table = entry.Value with {Revision = (long)entry.Revision};

				// The table is served before it is saved.
				served.Set(table);

				// The instance serves what it saved last until the platform sends a
				// newer table.
				await files.SaveAsync(table, stop);

				logger.LogInformation(
					"The gateway received the route table of gateway '{Gateway}' at revision {Revision}.",
					table.Gateway, entry.Revision);
			}

			// A delta of 0 marks the last pending entry. During the replay, the received report is
			// sent once by KeepOnly rather than once per entry.
			if (replaying && entry.Delta == 0)
			{
				// The last entry of the replay.
				replaying = false;
				KeepOnly(seen);
			}
			else if (!replaying)
			{
				// The platform hears of the table that was received.
				served.PublishReceived();
			}
		}
	}

	private void ReportEnded(Exception? failure, TimeSpan wait)
	{
		// A null failure means the watch ended without an exception.
		if (failure is null)
		{
			// Ending some other way than failing shouldn't happen.
			logger.LogWarning(
				"The reading of the route tables ended; the gateway reads them again in {Backoff} ms and keeps serving the tables it has.",
				wait.TotalMilliseconds);

			return;
		}

		// The instance reports the failure in its state.
		state.Failed("The instance couldn't read its settings from the message server, so it tries again and keeps serving the settings it has.");
		logger.LogWarning(
			failure,
			"The route tables could not be read; the gateway reads them again in {Backoff} ms and keeps serving the tables it has.",
			wait.TotalMilliseconds);
	}

	private void Remove(string gatewayUid)
	{
		// The file is deleted even when the gateway isn't served, so a start-up can't load it
		// again.
		files.Delete(gatewayUid);

		var table = served.Remove(gatewayUid);

		if (table is not null)
		{
			logger.LogInformation(
				"The APIM instance stops serving gateway '{Gateway}', whose route table was removed.", table.Gateway);
		}
	}

	private void KeepOnly(HashSet<string> gatewayUids)
	{
		foreach (var orphan in served.Except(gatewayUids))
		{
			Remove(orphan);
		}

		// In case nothing was removed, so the platform's report syncs all the same.
		served.PublishReceived();
	}
}
