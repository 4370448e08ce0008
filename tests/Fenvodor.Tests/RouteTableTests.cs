/*
 * Checks the hub-mode gateway against route tables that the Hub helper writes into the NATS store.
 * A table that is put gets served, and deleting its key withdraws it. Tables saved under the
 * gateway's home are still served after a restart with NATS unreachable. A table that requires a
 * rule this instance doesn't enforce is held back, and the instance status gives the reason. A
 * route timeout ends in 504. Each test gives its table a fresh uid and deletes routetable.<uid>
 * afterwards, inside finally wherever an assertion before it could throw.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenvodor.Apim;
using Fenvodor.Contracts.Wire;
using Microsoft.Extensions.DependencyInjection;
using NATS.Client.Core;
using Xunit;

namespace Fenvodor.Tests;

/// <summary>Route tables the hub puts into wk-apim are served, and calls reach the upstream.</summary>
public sealed class RouteTableTests
{
    [Fact]
    public async Task TablePutIntoNatsIsServedAndReachesTheUpstream()
    {
        await using var upstream = await EchoUpstream.StartAsync();
        await using var gateway = await GatewayHost.StartAsync();
        // Hub.Table builds a table for the uid, hostname and upstream, with an orders v1 route
        // whose prefix is stripped, as the echoed /ping shows.
        var table = Hub.Table("rt-" + Guid.NewGuid().ToString("N")[..8], "shop.rt.test", upstream.Address);

        await Hub.PutTableAsync(table);

        var response = await gateway.WaitForAsync("shop.rt.test", "/orders/v1/ping?x=1", HttpStatusCode.OK);
        var echo = await EchoUpstream.ReadAsync(response);
        Assert.Equal("/ping", echo.GetProperty("path").GetString());
        Assert.Equal("?x=1", echo.GetProperty("query").GetString());
        // Readyz turns 200 once the route tables have been read.
        Assert.Equal(HttpStatusCode.OK, (await gateway.Client.GetAsync("/readyz")).StatusCode);

        // Deleting the table's key withdraws its routes, so the same hostname falls back to 404.
        await Hub.DeleteAsync($"routetable.{table["gatewayUid"]}");
        Assert.Equal(HttpStatusCode.NotFound, (await gateway.WaitForAsync("shop.rt.test", "/orders/v1/ping", HttpStatusCode.NotFound)).StatusCode);
    }

    [Fact]
    public async Task SavedTablesAreServedAtRestartWhileNatsIsDown()
    {
        await using var upstream = await EchoUpstream.StartAsync();
        var uid = "rt-" + Guid.NewGuid().ToString("N")[..8];
        var table = Hub.Table(uid, $"{uid}.rt.test", upstream.Address);
        // Carries the first gateway's home, and with it the tables saved there, to the restarted
        // gateway.
        string home;
        await using (var gateway = await GatewayHost.StartAsync())
        {
            home = gateway.Home;
            await Hub.PutTableAsync(table);
            // Waiting for 200 makes sure the first gateway has taken the table before it is
            // disposed.
            Assert.Equal(HttpStatusCode.OK, (await gateway.WaitForAsync($"{uid}.rt.test", "/orders/v1/ping", HttpStatusCode.OK)).StatusCode);
        }

        try
        {
            // Nothing listens on the port FreePort returns, so NATS is unreachable and only the
            // tables saved under home can be served.
            await using var offline = await GatewayHost.StartAsync([$"Fenvodor:Nats:Url=nats://127.0.0.1:{GatewayHost.FreePort()}"], home: home);
            // Readyz is 200 without NATS here because saved tables were found, unlike a fresh home
            // where it stays 503.
            Assert.Equal(HttpStatusCode.OK, (await offline.Client.GetAsync("/readyz")).StatusCode);
            var response = await offline.WaitForAsync($"{uid}.rt.test", "/orders/v1/ping", HttpStatusCode.OK);
            Assert.Equal("/ping", (await EchoUpstream.ReadAsync(response)).GetProperty("path").GetString());
        }
        finally
        {
            await Hub.DeleteAsync($"routetable.{uid}");
        }
    }

    [Fact]
    public async Task TableRequiringAnUnenforcedRuleIsRefusedWith404AndTheStatusSaysWhy()
    {
        await using var upstream = await EchoUpstream.StartAsync();
        // A random instance id between 10,000 and 999,999 gives this gateway a status subject of
        // its own.
        var instance = Random.Shared.Next(10_000, 1_000_000);
        await using var nats = new NatsConnection(new NatsOpts { Url = Hub.Nats });
        // The subscription is made and confirmed by a ping before the gateway starts, so the first
        // status it publishes isn't missed.
        await using var statuses = await nats.SubscribeCoreAsync<byte[]>(ApimInstanceStatus.SubjectFor(instance));
        await nats.PingAsync();
        await using var gateway = await GatewayHost.StartAsync([$"Fenvodor:Apim:InstanceId={instance}"]);
        var uid = "rt-" + Guid.NewGuid().ToString("N")[..8];
        var table = Hub.Table(uid, $"{uid}.rt.test", upstream.Address);
        // Two rules are required, and the expected reason names only geo, so of the two this
        // instance enforces networks.
        table["requires"] = new JsonArray("networks", "geo");

        await Hub.PutTableAsync(table);

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            ApimInstanceTable? held = null;
            // Status messages are read until one holds this table's uid; after 20 seconds the
            // token cancels and ReadAllAsync throws.
            await foreach (var message in statuses.Msgs.ReadAllAsync(timeout.Token))
            {
                held = JsonSerializer.Deserialize<ApimInstanceStatus>(message.Data!)!.Held.FirstOrDefault(entry => entry.GatewayUid == uid);
                if (held is not null)
                    break;
            }

            Assert.Equal("it requires the rules 'geo', which this APIM instance doesn't enforce", held!.Reason);
            Assert.Equal(HttpStatusCode.NotFound, (await gateway.WaitForAsync($"{uid}.rt.test", "/orders/v1/ping", HttpStatusCode.NotFound)).StatusCode);
            // The held table has no version among those the gateway serves.
            Assert.DoesNotContain(gateway.App.Services.GetRequiredService<ServedRouteTables>().ServedVersions, served => served.Table.GatewayUid == uid);
        }
        finally
        {
            await Hub.DeleteAsync($"routetable.{uid}");
        }
    }

    [Fact]
    public async Task RouteTimeoutAnswers504()
    {
        await using var upstream = await EchoUpstream.StartAsync(async context =>
        {
            // The delay ends when the gateway aborts the call, so the upstream doesn't hold the
            // test for the full ten seconds.
            try { await Task.Delay(TimeSpan.FromSeconds(10), context.RequestAborted); } catch (OperationCanceledException) { }
            return false;
        });
        await using var gateway = await GatewayHost.StartAsync();
        var uid = "rt-" + Guid.NewGuid().ToString("N")[..8];
        var table = Hub.Table(uid, $"{uid}.rt.test", upstream.Address);
        // Half a second, as a TimeSpan string, is far below the upstream's ten-second delay, so
        // the route times out first.
        Hub.Version(table)["routes"]![0]!["timeout"] = "00:00:00.5";

        await Hub.PutTableAsync(table);

        try
        {
            Assert.Equal(HttpStatusCode.GatewayTimeout, (await gateway.WaitForAsync($"{uid}.rt.test", "/orders/v1/slow", HttpStatusCode.GatewayTimeout)).StatusCode);
        }
        finally
        {
            await Hub.DeleteAsync($"routetable.{uid}");
        }
    }
}
