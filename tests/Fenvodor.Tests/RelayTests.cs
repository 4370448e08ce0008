/*
 * Sets up a hub gateway and a site gateway that both read route tables, then checks three things
 * about calls the hub relays to the site. A call that is admitted reaches an echo upstream behind
 * the site, a call with no admission gets 404, and a call relayed to an enrolment nobody listens
 * for gets 502. Relay.StartAsync builds both tables with the Hub helpers and starts an in-test
 * Platform that hands the site its one table. It then starts both gateways and puts the hub table
 * last. DisposeAsync deletes the hub table and stops everything in the reverse order. Each Relay
 * takes a fresh eight-character suffix, so runs don't share keys, uids or hostnames.
 */
using System.Net;
using System.Text.Json.Nodes;
using Xunit;

namespace Fenvodor.Tests;

/// <summary>A version the hub's table relays to a site is served through the hub's gateway by the site's gateway.</summary>
public sealed class RelayTests
{
    /// <summary>
    /// A site gateway enrolled as a fresh enrolment, given by an in-test platform one table serving /orders/v1 that
    /// admits the hub gateway's relayed calls to it, and a hub gateway whose table relays /orders/v1 to that
    /// enrolment, /items/v1 to it without an admission, and /stock/v1 to an enrolment nobody listens for.
    /// </summary>
    private sealed class Relay : IAsyncDisposable
    {
        public EchoUpstream Upstream = null!;
        public GatewayHost Site = null!;
        public GatewayHost Gateway = null!;
        public string Hostname = null!;
        /// <summary>
        /// Answers the site gateway's table requests, and is disposed only after Site has stopped.
        /// </summary>
        private Platform _platform = null!;
        private string _hubUid = null!;

        public static async Task<Relay> StartAsync()
        {
            var relay = new Relay();
            // The first eight hex digits of a fresh Guid, e.g. a suffix 1a2b3c4d gives
            // relay-hub-1a2b3c4d and shop.relay-1a2b3c4d.test.
            var suffix = Guid.NewGuid().ToString("N")[..8];
            var enrolment = "relay-e-" + suffix;
            var siteUid = "relay-site-" + suffix;
            relay._hubUid = "relay-hub-" + suffix;
            relay.Hostname = $"shop.relay-{suffix}.test";
            relay.Upstream = await EchoUpstream.StartAsync();

            var site = Hub.Table(siteUid, $"site.relay-{suffix}.test", relay.Upstream.Address);
            site["servedBy"] = "site";
            // The one admission names the hub's uid and gateway name and the project, api and
            // version it may relay, so only orders v1 matches it and items has none.
            site["relayAdmissions"] = new JsonArray(new JsonObject
            {
                ["senderUid"] = relay._hubUid, ["sender"] = "shop-" + relay._hubUid, ["projectUid"] = "prj1", ["apiUid"] = "api-orders", ["version"] = "v1",
            });
            // The platform answers the tables subject with the site table whatever is asked.
            relay._platform = await Platform.StartAsync(enrolment, new() { ["tables"] = _ => Task.FromResult<object?>(new { tables = new[] { site } }) });
            relay.Site = await GatewayHost.StartAsync([$"Fenvodor:Apim:Enrolment={enrolment}", "Fenvodor:Apim:EnrolmentName=site-a"]);

            // The hub's own upstream is under the reserved .invalid domain, so a successful call
            // can only have come through the relay.
            var hub = Hub.Table(relay._hubUid, relay.Hostname, "http://relay.invalid/");
            hub["apis"]!.AsArray().Add(Hub.Api(relay._hubUid, relay.Hostname, "http://relay.invalid/", "items"));
            hub["apis"]!.AsArray().Add(Hub.Api(relay._hubUid, relay.Hostname, "http://relay.invalid/", "stock"));
            // The first subscription lists all three apis, so a refusal of items or stock can't
            // come from a missing subscription.
            hub["subscriptions"]![0]!["apis"] = new JsonArray("sales/orders", "sales/items", "sales/stock");
            // Index 0 is the orders api from Hub.Table, then items and stock in the order added:
            // orders and items name the live enrolment, stock one no gateway listens for.
            foreach (var (api, candidate) in new[] { (0, enrolment), (1, enrolment), (2, "relay-none-" + suffix) })
            {
                hub["apis"]![api]!["versions"]![0]!["relay"] = new JsonObject
                {
                    ["gatewayUid"] = siteUid, ["gateway"] = "shop-" + siteUid, ["candidates"] = new JsonArray(candidate),
                };
            }

            // The hub table is put only after both gateways are up.
            relay.Gateway = await GatewayHost.StartAsync();
            await Hub.PutTableAsync(hub);
            return relay;
        }

        public async ValueTask DisposeAsync()
        {
            // The hub's table key is deleted before the gateways stop, then the platform goes
            // after the site that links to it, and the upstream last.
            await Hub.DeleteAsync($"routetable.{_hubUid}");
            await Gateway.DisposeAsync();
            await Site.DisposeAsync();
            await _platform.DisposeAsync();
            await Upstream.DisposeAsync();
        }
    }

    [Fact]
    public async Task CallToTheHubIsAnsweredByTheUpstreamBehindTheSite()
    {
        await using var relay = await Relay.StartAsync();

        using var request = new HttpRequestMessage(HttpMethod.Post, "/orders/v1/ping?x=1")
        {
            Headers = { Host = relay.Hostname }, Content = new StringContent("hello"),
        };
        // Waits until the relayed route answers 200 before the prepared request is sent.
        var response = await relay.Gateway.WaitForAsync(relay.Hostname, "/orders/v1/ping", HttpStatusCode.OK);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        response = await relay.Gateway.Client.SendAsync(request);

        var echo = await EchoUpstream.ReadAsync(response);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The echo shows method, query and body carried through both gateways, and the /orders/v1
        // prefix stripped, leaving /ping.
        Assert.Equal("POST", echo.GetProperty("method").GetString());
        Assert.Equal("/ping", echo.GetProperty("path").GetString());
        Assert.Equal("?x=1", echo.GetProperty("query").GetString());
        Assert.Equal("hello", echo.GetProperty("body").GetString());
    }

    [Fact]
    public async Task CallNotAdmittedIs404AndCallWithNoSiteListeningIs502()
    {
        await using var relay = await Relay.StartAsync();
        // Orders answering first shows the relay works, so the statuses below belong to the items
        // and stock routes themselves.
        await relay.Gateway.WaitForAsync(relay.Hostname, "/orders/v1/ping", HttpStatusCode.OK);

        // Items is relayed to the live enrolment, but the site holds no admission for it, so the
        // call ends as not found.
        var refused = await relay.Gateway.WaitForAsync(relay.Hostname, "/items/v1/ping", HttpStatusCode.NotFound);
        Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
        // Stock's only candidate enrolment has no gateway listening, so the hub answers 502.
        var unanswered = await relay.Gateway.WaitForAsync(relay.Hostname, "/stock/v1/ping", HttpStatusCode.BadGateway);
        Assert.Equal(HttpStatusCode.BadGateway, unanswered.StatusCode);
    }
}
