/*
 * Tests for the Fenvodor.Nats helpers: the retrying loop, the key-value watch, merged limit
 * counts, environment-file lines, key encoding of hostnames, and the site telemetry collector. The
 * watch test needs the local nats-server with domain hub. The collector test starts its own
 * in-process HTTP endpoint in place of the hub. The other tests run without any server.
 */
using System.Net;
using System.Text;
using Fenvodor.Nats;
using Fenvodor.Nats.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using NATS.Client.KeyValueStore;
using Xunit;

namespace Fenvodor.Tests;

/// <summary>
/// The Fenvodor.Nats helpers; the watch runs against a local nats-server on nats://127.0.0.1:4222 with the
/// JetStream domain <c>hub</c>.
/// </summary>
public sealed class NatsTests
{
    /// <summary>
    /// The stored JSON uses a lowercase "name", so reading it into Name passes only when the watch
    /// matches property names case-insensitively.
    /// </summary>
    private sealed record Probe(string Name);

    [Fact]
    public async Task NatsLoopRunsAgainAfterEachEndAndStopsAtShutdown()
    {
        using var stop = new CancellationTokenSource();
        var attempts = 0;
        var ended = new List<(Exception? Failure, TimeSpan Wait)>();

        await NatsLoop.RunForeverAsync(async token =>
            {
                attempts++;
                switch (attempts)
                {
                    case 1:
                        throw new InvalidOperationException("down");
                    case 2:
                        return;
                    default:
                        // The third attempt runs until shutdown.
                        stop.Cancel();
                        await Task.Delay(Timeout.Infinite, token);
                        break;
                }
            },
            (failure, wait) => ended.Add((failure, wait)),
            TimeSpan.FromMilliseconds(1), TimeSpan.FromSeconds(1), stop.Token).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(3, attempts);
        Assert.Collection(ended,
            first => { Assert.IsType<InvalidOperationException>(first.Failure); Assert.Equal(TimeSpan.FromMilliseconds(1), first.Wait); },
            second => { Assert.Null(second.Failure); Assert.Equal(TimeSpan.FromMilliseconds(2), second.Wait); });
    }

    [Fact]
    public async Task KeyValueWatchDeliversValuesUnreadableValuesAsErrorsAndDeletions()
    {
        await using var services = new ServiceCollection()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().Build())
            .AddLogging()
            .AddFenvodorNats()
            .BuildServiceProvider();
        var nats = services.GetRequiredService<INatsConnection>();
        var context = new NatsKVContext(new NatsJSContext(nats, new NatsJSOpts(nats.Opts, domain: "hub")));
        // A fresh bucket name per run keeps entries from other runs out of the watch.
        var bucket = "nats-tests-" + Guid.NewGuid().ToString("N");
        var store = await context.CreateStoreAsync(new NatsKVConfig(bucket) { Storage = NatsKVStorageType.Memory });

        try
        {
            // Lenient JSON: a comment and a trailing comma.
            await store.PutAsync("probe.a", Encoding.UTF8.GetBytes("{\"name\":\"a\", /* kept */}"), serializer: NatsRawSerializer<byte[]>.Default);
            await store.PutAsync("probe.b", Encoding.UTF8.GetBytes("not json"), serializer: NatsRawSerializer<byte[]>.Default);
            await store.PutAsync("probe.c", Encoding.UTF8.GetBytes("{\"name\":\"c\"}"), serializer: NatsRawSerializer<byte[]>.Default);
            await store.DeleteAsync("probe.c");

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var entries = new List<NatsKVEntry<Probe>>();
            await foreach (var entry in KeyValueWatch.FollowAsync<Probe>(store, "probe.*", new NatsKVWatchOpts { IdleHeartbeat = KeyValueWatch.Heartbeat }, timeout.Token))
            {
                entries.Add(entry);
                // The watch keeps following the bucket after its current entries, so the loop
                // stops itself once one entry for each key has arrived.
                if (entries.Count == 3)
                {
                    break;
                }
            }

            var byKey = entries.ToDictionary(entry => entry.Key);
            Assert.Equal("a", byKey["probe.a"].Value?.Name);
            Assert.Null(byKey["probe.a"].Error);
            Assert.NotNull(byKey["probe.b"].Error);
            Assert.Equal(NatsKVOperation.Del, byKey["probe.c"].Operation);
        }
        finally
        {
            // The memory bucket is removed even when an assertion fails.
            await context.DeleteStoreAsync(bucket);
        }
    }

    [Fact]
    public void LimitCountsMergeRollsTheWindowAndParseNeverThrows()
    {
        var stored = LimitCounts.Merge(LimitCounts.Merge(null, "a", 10, 0, 3, 0), "b", 10, 0, 4, 0);
        Assert.Equal(7, stored.Total);

        // The same window replaces only this instance's share.
        var same = LimitCounts.Merge(stored, "a", 10, 0, 5, 0);
        Assert.Equal((10L, 9L, 4L), (same.Window, same.Total, same.By["b"]));

        // The next window: the stored one becomes the previous, with this instance's share of it as it knows it.
        var rolled = LimitCounts.Merge(LimitCounts.Parse(stored.ToUtf8()), "a", 11, 0, 1, 6);
        Assert.Equal((11L, 10L, 1L), (rolled.Window, rolled.Previous, rolled.Total));
        Assert.Equal(["a"], rolled.By.Keys);

        // Two windows on, nothing carries over.
        Assert.Equal(0, LimitCounts.Merge(stored, "a", 12, 0, 1, 0).Previous);

        // Empty, non-JSON, an array, a wrong value type and null all parse to window 0 and total 0
        // instead of throwing.
        foreach (var garbage in new[] { "", "not json", "[1]", "{\"by\":{\"a\":\"x\"}}", "null" })
        {
            var parsed = LimitCounts.Parse(Encoding.UTF8.GetBytes(garbage));
            Assert.Equal((0L, 0L), (parsed.Window, parsed.Total));
        }
    }

    [Fact]
    public void EnvironmentFileParsesNameValueLinesInOrder()
    {
        // Expected: comment and blank lines are skipped, spaces around name and value are trimmed,
        // lines without '=' or without a name are dropped, and only the first '=' splits, so
        // "A=b=c" gives A and "b=c".
        string[] lines = ["# the gateway", "", "  Fenvodor__Nats__Url = nats://hub:4222  ", "FENVODOR_HOME=/var/lib/fenvodor", "no equals", "=nameless", "A=b=c"];

        Assert.Equal(
            [new("Fenvodor__Nats__Url", "nats://hub:4222"), new("FENVODOR_HOME", "/var/lib/fenvodor"), new KeyValuePair<string, string>("A", "b=c")],
            EnvironmentFile.Parse(lines));
        // Names compare regardless of case.
        Assert.True(EnvironmentFile.SameName("fenvodor_home", "FENVODOR_HOME"));
    }

    [Fact]
    public void KeyEncodingRoundTripsAWildcardHostnameAsOneToken()
    {
        Assert.True(KeyEncoding.TryEncode("*.shop-1.test", out var wildcard));
        // The encoding contains no dots or asterisks, so a wildcard hostname fills a single token
        // of a key.
        Assert.Matches("^[-_=A-Za-z0-9]+$", wildcard);
        Assert.Equal("*.shop-1.test", KeyEncoding.Decode(wildcard));

        Assert.True(KeyEncoding.TryEncode("x.shop-1.test", out var plain));
        Assert.NotEqual(wildcard, plain);
        // A slash can't be encoded, and a dotted string isn't an encoding, so decoding it throws
        // FormatException.
        Assert.False(KeyEncoding.TryEncode("shop/test", out _));
        Assert.Throws<FormatException>(() => KeyEncoding.Decode("shop.test"));
    }

    [Fact]
    public async Task SiteCollectorForwardsWithTheTokenAndDeletesWhatTheHubTook()
    {
        // Continuations run asynchronously, so the test's code after the await does not run inline
        // on the fake hub's request thread.
        var received = new TaskCompletionSource<(string Path, string? Authorization, byte[] Body)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var hub = builder.Build();
        hub.MapPost("/ingest/v1/logs", async (HttpContext context) =>
        {
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            received.TrySetResult((context.Request.Path, context.Request.Headers.Authorization, body.ToArray()));
        });
        await hub.StartAsync();

        var directory = Directory.CreateTempSubdirectory("nats-tests-").FullName;
        // The telemetry endpoint is the fake hub's base URL plus /ingest, so the forwarded logs
        // should arrive at /ingest/v1/logs.
        var options = SiteCollectorOptions.From(new ConfigurationBuilder()
            .AddInMemoryCollection([new("Fenvodor:Telemetry:Endpoint", hub.Urls.First() + "/ingest")]).Build());
        var ingest = new SiteIngest("site-token", new SiteCollector(options, directory));
        await using (ingest.Collector)
        {
            await ingest.Collector.StartAsync(NullLogger<SiteCollector>.Instance);
            Assert.True(ingest.Sends("logs"));

            using var http = new HttpClient();
            // The collector's local endpoint takes the data first; the 200 answer comes before the
            // forward to the hub has been checked.
            var answer = await http.PostAsync(new Uri(ingest.Endpoint!, "v1/logs"), new ByteArrayContent([1, 2, 3]));
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);

            var (path, authorization, body) = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The forward carries the site token given to SiteIngest as a bearer token.
            Assert.Equal(("/ingest/v1/logs", "Bearer site-token"), (path, authorization));
            Assert.Equal([1, 2, 3], body);

            // The file goes once the hub's answer is read.
            for (var i = 0; i < 100 && Directory.EnumerateFiles(directory).Any(); i++)
            {
                await Task.Delay(50);
            }

            Assert.Empty(Directory.EnumerateFiles(directory));
        }
    }
}
