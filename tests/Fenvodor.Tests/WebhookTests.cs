/*
 * Integration tests that post HTTP calls through a running gateway to webhook API versions, using
 * a route table stored in the NATS hub, and check what reaches NATS. Each test builds a random uid
 * and uses it in its stream name, table key, host name and channel subjects. It creates the
 * JetStream stream in domain "hub" before putting the table and starting the gateway, and waits
 * for /readyz before sending. The first test reads a stored call back with an ordered consumer and
 * a pass-through call with a core subscription. The second checks only the refusal status codes.
 * Both tests delete their table and stream in finally.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using Xunit;

namespace Fenvodor.Tests;

/// <summary>Calls to a webhook version are stored in the JetStream stream on its channel's data subject.</summary>
public sealed class WebhookTests
{
    [Fact]
    public async Task WebhookCallIsStoredInTheChannelsStreamOrSentToAPassThroughChannel()
    {
        // The first eight characters of a GUID in "N" format, which has no hyphens.
        var uid = Guid.NewGuid().ToString("N")[..8];
        await using var nats = new NatsConnection(new NatsOpts { Url = Hub.Nats });
        var js = new NatsJSContext(nats, new NatsJSOpts(nats.Opts, domain: "hub"));
        // The subject is channel ch{uid}'s data subject, built from the environment, project and
        // channel uids that Table writes.
        var stream = await js.CreateStreamAsync(new StreamConfig("HOOKS" + uid, [$"fenvodor.channel.env{uid}.prj{uid}.ch{uid}.data"]));
        await Hub.PutTableAsync(Table(uid, "hooks", "fan"));
        await using var gateway = await GatewayHost.StartAsync();
        try
        {
            await gateway.WaitForAsync("127.0.0.1", "/readyz", HttpStatusCode.OK);

            // The Host header selects this test's table. "hooks" picks the API and "v1" its
            // version. The test expects the remainder, /orders/new, as Fenvodor-Path without the
            // query string.
            using var request = new HttpRequestMessage(HttpMethod.Post, "/hooks/v1/orders/new?a=1")
            {
                Headers = { Host = $"shop{uid}.test" },
                Content = new StringContent("{\"order\":1}", Encoding.UTF8, "application/json"),
            };
            request.Headers.Add("X-Signature", "abc");
            Assert.Equal(HttpStatusCode.Accepted, (await gateway.Client.SendAsync(request)).StatusCode);

            // A new ordered consumer starts at the stream's first message, so it returns the call
            // just posted.
            var stored = await (await stream.CreateOrderedConsumerAsync()).NextAsync<byte[]>();
            var headers = stored!.Headers!;
            Assert.Equal("{\"order\":1}", Encoding.UTF8.GetString(stored.Data!));
            // The incoming X-Signature header comes back with a Fenvodor-Hook- prefix.
            Assert.Equal("abc", headers["Fenvodor-Hook-X-Signature"]);
            Assert.Equal("/orders/new", headers["Fenvodor-Path"]);
            Assert.Equal("io.quarorex.webhook.received", headers["ce-type"]);
            // Built from the environment, project, API and version uids that Table sets for prefix
            // "hooks".
            Assert.Equal($"/environments/env{uid}/projects/prj{uid}/apis/api-hooks/versions/ver-hooks", headers["ce-source"]);
            // StringContent sends "application/json; charset=utf-8", and the space is expected as
            // %20.
            Assert.Equal("application/json;%20charset=utf-8", headers["ce-datacontenttype"]);
            Assert.Equal(headers["Nats-Msg-Id"], headers["ce-id"]);

            // A pass-through channel's calls go to its fan subject, which no stream takes.
            await using var fan = await nats.SubscribeCoreAsync<byte[]>($"fenvodor.channel.env{uid}.prj{uid}.ch{uid}.fan");
            // The subscription is opened before this post because a core subscription gets nothing
            // published before it exists.
            using var passing = new HttpRequestMessage(HttpMethod.Post, "/fan/v1/x") { Headers = { Host = $"shop{uid}.test" }, Content = new StringContent("hi") };
            Assert.Equal(HttpStatusCode.Accepted, (await gateway.Client.SendAsync(passing)).StatusCode);
            Assert.Equal("hi", Encoding.UTF8.GetString((await fan.Msgs.ReadAsync()).Data!));
        }
        finally
        {
            // Removes the table stored under the gateway name that Table passes as "gw" + uid.
            await Hub.DeleteAsync($"routetable.gw{uid}");
            await js.DeleteStreamAsync("HOOKS" + uid);
        }
    }

    [Fact]
    public async Task WebhookRefusesOversizedBodiesMissingStreamsAndCallsWithoutSubscription()
    {
        var uid = Guid.NewGuid().ToString("N")[..8];
        await using var nats = new NatsConnection(new NatsOpts { Url = Hub.Nats });
        var js = new NatsJSContext(nats, new NatsJSOpts(nats.Opts, domain: "hub"));
        await js.CreateStreamAsync(new StreamConfig("HOOKS" + uid, [$"fenvodor.channel.env{uid}.prj{uid}.ch{uid}.data"]));
        // "lost" publishes to a channel no stream takes; "closed" is in no subscription.
        var table = Table(uid, "hooks", "lost", "closed");
        // Replaces the subscription list so that it names hooks and lost but leaves out closed.
        table["subscriptions"]![0]!["apis"] = new JsonArray("sales/hooks", "sales/lost");
        await Hub.PutTableAsync(table);
        await using var gateway = await GatewayHost.StartAsync();
        try
        {
            await gateway.WaitForAsync("127.0.0.1", "/readyz", HttpStatusCode.OK);

            async Task<HttpStatusCode> PostAsync(string path, int size)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, path)
                {
                    Headers = { Host = $"shop{uid}.test" }, Content = new ByteArrayContent(new byte[size]),
                };
                return (await gateway.Client.SendAsync(request)).StatusCode;
            }

            // 2048 bytes is over the table's 1KB limit, so the call is refused even though "hooks"
            // has a stream.
            Assert.Equal(HttpStatusCode.RequestEntityTooLarge, await PostAsync("/hooks/v1/x", 2048));
            // "lost" publishes to channel "none", which no stream takes.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, await PostAsync("/lost/v1/x", 10));
            // "closed" has an API but is in no subscription.
            Assert.Equal(HttpStatusCode.Unauthorized, await PostAsync("/closed/v1/x", 10));
        }
        finally
        {
            await Hub.DeleteAsync($"routetable.gw{uid}");
            await js.DeleteStreamAsync("HOOKS" + uid);
        }
    }

    /// <summary>A table of 1KB requests whose APIs are webhooks named by their prefixes: "hooks" into channel <c>ch{uid}</c>,
    /// "fan" passing through it, the others into channel "none".</summary>
    private static JsonObject Table(string uid, params string[] prefixes)
    {
        var table = Hub.Table("gw" + uid, $"shop{uid}.test", "http://127.0.0.1:1/", "hooks");
        table["environmentUid"] = "env" + uid;
        table["maxRequestSize"] = "1KB";
        // Each prefix p becomes "sales/p", matching the project name that the APIs below declare.
        table["subscriptions"]![0]!["apis"] = new JsonArray(prefixes.Select(prefix => (JsonNode)("sales/" + prefix)).ToArray());
        // Only "fan" is a pass-through version. "hooks" and "fan" share channel ch{uid}, and every
        // other prefix goes to channel "none".
        table["apis"] = new JsonArray(prefixes.Select(prefix => (JsonNode)new JsonObject
        {
            ["uid"] = "api-" + prefix, ["name"] = prefix, ["projectUid"] = "prj" + uid, ["project"] = "sales", ["prefix"] = prefix,
            ["versions"] = new JsonArray(new JsonObject
            {
                ["version"] = "v1", ["versionUid"] = "ver-" + prefix, ["type"] = "webhook", ["channel"] = prefix, ["channelPassThrough"] = prefix == "fan",
                ["channelAddress"] = new JsonObject { ["projectUid"] = "prj" + uid, ["channelUid"] = prefix is "hooks" or "fan" ? "ch" + uid : "none" },
            }),
        }).ToArray());
        return table;
    }
}
