/*
 * Test fixtures that share the one local nats-server. Hub writes route tables as JSON under
 * routetable.<gatewayUid> into a key-value bucket in JetStream domain "hub". Platform answers
 * request subjects on the same server. GatewayHost runs the gateway in this process, pointed at
 * that server and at a fresh home directory. EchoUpstream is an HTTP destination that echoes each
 * request back as JSON, so a test can put its Address into a table, start a gateway and poll with
 * WaitForAsync until the route answers.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenvodor.Apim;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.KeyValueStore;
using Xunit;

// Every gateway in these tests watches the same buckets of the one local nats-server.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenvodor.Tests;

/// <summary>
/// The hub's side for tests: the buckets in domain "hub" of the nats-server on 127.0.0.1:4222, and route tables put
/// into and deleted from wk-apim.
/// </summary>
internal static class Hub
{
    /// <summary>
    /// Shared by Hub, Platform and GatewayHost, so all of them talk to the same server.
    /// </summary>
    public const string Nats = "nats://127.0.0.1:4222";

    /// <summary>
    /// Each call opens its own connection. It creates wk-limits before the requested bucket, so
    /// both exist before a gateway starts, and it returns the named store, which is wk-apim by
    /// default.
    /// </summary>
    public static async Task<INatsKVStore> BucketAsync(string name = "wk-apim")
    {
        var nats = new NatsConnection(new NatsOpts { Url = Nats });
        // The domain "hub" sends JetStream API calls to that domain, not the default one.
        var kv = new NatsKVContext(new NatsJSContext(nats, new NatsJSOpts(nats.Opts, domain: "hub")));
        await kv.CreateStoreAsync(new NatsKVConfig("wk-limits"));
        return await kv.CreateStoreAsync(new NatsKVConfig(name));
    }

    /// <summary>
    /// The value is stored as its UTF-8 JSON text through the raw byte serializer, so the bytes in
    /// the bucket are exactly that text.
    /// </summary>
    public static async Task PutAsync(string key, JsonNode value) =>
        await (await BucketAsync()).PutAsync(key, Encoding.UTF8.GetBytes(value.ToJsonString()), serializer: NatsRawSerializer<byte[]>.Default);

    /// <summary>
    /// The key comes from the table's own gatewayUid: a table with gatewayUid "g1" is stored under
    /// "routetable.g1".
    /// </summary>
    public static async Task PutTableAsync(JsonObject table) => await PutAsync($"routetable.{table["gatewayUid"]}", table);

    /// <summary>
    /// Deletes the key in the default wk-apim bucket; the gateway-table helpers above also write to
    /// that bucket.
    /// </summary>
    public static async Task DeleteAsync(string key) => await (await BucketAsync()).DeleteAsync(key);

    /// <summary>
    /// A route table for one gateway with one anonymous subscription and one proxied API at
    /// <c>/{prefix}/v1</c> of <paramref name="hostname"/>, sent to <paramref name="upstream"/>.
    /// </summary>
    public static JsonObject Table(string gatewayUid, string hostname, string upstream, string prefix = "orders") => new()
    {
        ["gatewayUid"] = gatewayUid, ["gateway"] = "shop-" + gatewayUid, ["environmentUid"] = "env1", ["environment"] = "test",
        ["generatedAt"] = DateTimeOffset.UtcNow.ToString("O"), ["servedBy"] = "hub",
        ["hostnames"] = new JsonArray(hostname), ["entrances"] = new JsonArray("public"), ["networks"] = new JsonArray("internet"),
        ["subscriptions"] = new JsonArray(new JsonObject
        {
            ["uid"] = "sub1", ["name"] = "open", ["type"] = "anonymous", ["apis"] = new JsonArray($"sales/{prefix}"),
            ["active"] = true, ["additionalHeaders"] = new JsonObject(), ["credential"] = new JsonObject(),
        }),
        ["relayAdmissions"] = new JsonArray(),
        ["apis"] = new JsonArray(Api(gatewayUid, hostname, upstream, prefix)),
    };

    /// <summary>
    /// One proxied version in reverse-proxy route and cluster form. The route matches /{prefix}/v1/
    /// plus any rest on the given host only, and PathRemovePrefix strips the prefix: with prefix
    /// "orders", GET /orders/v1/items reaches the upstream as /items. Route and cluster ids include
    /// gatewayUid, so tables for different gateways don't share ids.
    /// </summary>
    public static JsonObject Api(string gatewayUid, string hostname, string upstream, string prefix) => new()
    {
        ["uid"] = "api-" + prefix, ["name"] = prefix, ["projectUid"] = "prj1", ["project"] = "sales", ["prefix"] = prefix,
        ["versions"] = new JsonArray(new JsonObject
        {
            ["version"] = "v1", ["versionUid"] = "ver-" + prefix, ["type"] = "proxy",
            ["routes"] = new JsonArray(new JsonObject
            {
                ["routeId"] = $"{gatewayUid}/api-{prefix}@v1/all", ["clusterId"] = $"{gatewayUid}/api-{prefix}@v1/upstream",
                ["match"] = new JsonObject { ["path"] = $"/{prefix}/v1/{{**rest}}", ["hosts"] = new JsonArray(hostname) },
                ["transforms"] = new JsonArray(new JsonObject { ["PathRemovePrefix"] = $"/{prefix}/v1" }),
            }),
            ["clusters"] = new JsonArray(new JsonObject
            {
                ["clusterId"] = $"{gatewayUid}/api-{prefix}@v1/upstream",
                ["destinations"] = new JsonObject { ["d1"] = new JsonObject { ["address"] = upstream } },
            }),
        }),
    };

    /// <summary>The first version of the table's first API.</summary>
    public static JsonObject Version(JsonObject table) => table["apis"]![0]!["versions"]![0]!.AsObject();
}

/// <summary>The platform's side of the link: each subject part answered by its function, a null answer refused.</summary>
internal sealed class Platform : IAsyncDisposable
{
    private readonly NatsConnection _nats = new(new NatsOpts { Url = Hub.Nats });
    /// <summary>
    /// Cancelling this ends every answering loop; DisposeAsync does it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// One reading task per subject part, awaited on dispose.
    /// </summary>
    private readonly List<Task> _answering = [];

    /// <summary>
    /// Each part is subscribed on fenvodor.site.{enrolment}.{part}. The subscription is awaited
    /// before its reader task starts, so requests sent after StartAsync returns find a subscriber.
    /// </summary>
    public static async Task<Platform> StartAsync(string enrolment, Dictionary<string, Func<JsonElement, Task<object?>>> parts)
    {
        var platform = new Platform();
        foreach (var (part, answer) in parts)
        {
            var asks = await platform._nats.SubscribeCoreAsync($"fenvodor.site.{enrolment}.{part}", serializer: NatsRawSerializer<byte[]>.Default);
            platform._answering.Add(Task.Run(async () =>
            {
                await foreach (var ask in asks.Msgs.ReadAllAsync(platform._stop.Token))
                {
                    // The answer function gets the request data parsed as JSON, as its root
                    // element.
                    var reply = await answer(JsonDocument.Parse(ask.Data).RootElement);
                    // A non-null reply goes back as JSON with web defaults (camelCase names). A
                    // null reply goes back as an empty body with the header Fenvodor-Code:
                    // refused.
                    await ask.ReplyAsync(reply is null ? [] : JsonSerializer.SerializeToUtf8Bytes(reply, JsonSerializerOptions.Web),
                        reply is null ? new NatsHeaders { ["Fenvodor-Code"] = "refused" } : null, serializer: NatsRawSerializer<byte[]>.Default);
                }
            }));
        }

        return platform;
    }

    /// <summary>Takes the link down: nothing answers the site any longer.</summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // The cancelled loops end with cancellation exceptions; ContinueWith absorbs them so the
        // connection is still disposed.
        await Task.WhenAll(_answering).ContinueWith(_ => { });
        await _nats.DisposeAsync();
    }
}

/// <summary>A gateway hosted in this process as Program builds it, on a free loopback port.</summary>
internal sealed class GatewayHost : IAsyncDisposable
{
    public WebApplication App { get; }
    public HttpClient Client { get; }
    public string Home { get; }

    private GatewayHost(WebApplication app, string home, int port)
    {
        App = app;
        Home = home;
        // The base address carries the port the gateway was told to listen on, so the client
        // reaches this gateway and no other.
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    public static int FreePort()
    {
        // Binding port 0 lets the OS pick a free port; the listener is released on return, and the
        // port number is handed on for reuse.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Starts a gateway with the settings given as <c>key=value</c> over a fresh home.</summary>
    public static async Task<GatewayHost> StartAsync(string[]? settings = null, Action<WebApplicationBuilder>? configure = null, string? home = null)
    {
        // Makes sure both buckets exist before the gateway starts watching them.
        await Hub.BucketAsync();
        // Passing a home lets a new gateway start over the directory a previous one used.
        home ??= Directory.CreateTempSubdirectory("fenvodor-home-").FullName;
        var port = FreePort();
        // Each setting gets a leading "--", so "Fenvodor:X=y" becomes a command-line configuration
        // value. The settings come after the defaults, and the command-line provider keeps the
        // last value for a key, so a setting can override the URL or the log level.
        string[] args =
        [
            $"--urls=http://127.0.0.1:{port}", $"--FENVODOR_HOME={home}", $"--Fenvodor:Nats:Url={Hub.Nats}",
            "--Logging:LogLevel:Default=Warning", .. (settings ?? []).Select(setting => "--" + setting),
        ];
        var app = Program.CreateWebApplication(args, configure);
        await app.StartAsync();
        return new GatewayHost(app, home, port);
    }

    /// <summary>Waits until the gateway answers <paramref name="path"/> at <paramref name="hostname"/> with the status.</summary>
    public async Task<HttpResponseMessage> WaitForAsync(string hostname, string path, HttpStatusCode status)
    {
        // Up to 101 requests, 100 ms apart, about ten seconds in all.
        for (var attempt = 0; ; attempt++)
        {
            // The Host header is what the route's host match sees, while the connection itself
            // still goes to 127.0.0.1.
            using var request = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { Host = hostname } };
            var response = await Client.SendAsync(request);
            // After the last attempt the response is returned even with another status, so the
            // caller's assertion shows what came back.
            if (response.StatusCode == status || attempt == 100)
            {
                return response;
            }

            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed before the app stops, so no request is still running against the
        // app as it shuts down.
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

/// <summary>An upstream on a free loopback port that answers what it got as JSON.</summary>
internal sealed class EchoUpstream : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string Address { get; }

    private EchoUpstream(WebApplication app, string address)
    {
        _app = app;
        Address = address;
    }

    /// <summary>
    /// When before returns false, the echo is skipped and the request ends with whatever the hook
    /// wrote.
    /// </summary>
    public static async Task<EchoUpstream> StartAsync(Func<HttpContext, Task<bool>>? before = null)
    {
        var port = GatewayHost.FreePort();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.Run(async context =>
        {
            if (before is not null && !await before(context))
            {
                return;
            }

            using var reader = new StreamReader(context.Request.Body);
            // Header values with several entries are joined into one string by
            // StringValues.ToString.
            await context.Response.WriteAsJsonAsync(new
            {
                method = context.Request.Method,
                path = context.Request.Path.Value,
                query = context.Request.QueryString.Value,
                headers = context.Request.Headers.ToDictionary(header => header.Key, header => header.Value.ToString()),
                body = await reader.ReadToEndAsync(),
            });
        });
        await app.StartAsync();
        // The address ends with a slash, in the form a destination address takes in a table.
        return new EchoUpstream(app, $"http://127.0.0.1:{port}/");
    }

    public static async Task<JsonElement> ReadAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
