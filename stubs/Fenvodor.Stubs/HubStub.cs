// Stand-in for an outside server: the platform hub's side of NATS JetStream (domain "hub"). It replaces the hub
// that creates the gateway's buckets, writes route tables and served certificates, creates webhook streams and
// reads instance status reports. Not part of the product.
using System.Text;
using System.Text.Json;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;
using Fenvodor.Nats;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using NATS.Client.KeyValueStore;

namespace Fenvodor.Stubs;

/// <summary>The hub's writes to the gateway's buckets, and its reading of status reports.</summary>
internal static class HubStub
{
    private const string Bucket = "wk-apim";

    public static async Task<int> RunAsync(string[] args)
    {
        var words = Stub.Positional(args);
        await using var nats = new NatsConnection(new NatsOpts { Url = Stub.Of(args, "--nats") ?? "nats://127.0.0.1:4222" });
        var js = new NatsJSContext(nats, new NatsJSOpts(nats.Opts, domain: "hub"));
        var kv = new NatsKVContext(js);

        switch (words.FirstOrDefault())
        {
            case "init":
                await kv.CreateStoreAsync(new NatsKVConfig(Bucket));
                await kv.CreateStoreAsync(new NatsKVConfig("wk-limits"));
                Console.WriteLine("buckets wk-apim and wk-limits are there");
                return 0;

            case "put-table" when words.Length == 2:
                var table = await File.ReadAllBytesAsync(words[1]);
                var gatewayUid = JsonDocument.Parse(table).RootElement.GetProperty("gatewayUid").GetString();
                return await PutAsync(kv, $"routetable.{gatewayUid}", table);

            case "delete-table" when words.Length == 2:
                return await DeleteAsync(kv, $"routetable.{words[1]}");

            case "put-cert" when words.Length == 4:
                var certificate = new ServedCertificate(words[1], await File.ReadAllTextAsync(words[2]), await File.ReadAllTextAsync(words[3]));
                return CertificateKey(words[1]) is { } key
                    ? await PutAsync(kv, key, JsonSerializer.SerializeToUtf8Bytes(certificate, JsonSerializerOptions.Web))
                    : 1;

            case "delete-cert" when words.Length == 2:
                return CertificateKey(words[1]) is { } gone ? await DeleteAsync(kv, gone) : 1;

            case "stream" when words.Length == 3:
                await js.CreateStreamAsync(new StreamConfig(words[1], [words[2]]));
                Console.WriteLine($"stream {words[1]} takes {words[2]}");
                return 0;

            case "status":
                // The instance id is the token that differs between two instances' subjects.
                var subject = string.Join('.', ApimInstanceStatus.SubjectFor(0).Split('.')
                    .Zip(ApimInstanceStatus.SubjectFor(1).Split('.'), (a, b) => a == b ? a : "*"));
                Console.WriteLine($"listening on {subject}");
                await foreach (var message in nats.SubscribeAsync<byte[]>(subject))
                    Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {message.Subject} {Encoding.UTF8.GetString(message.Data ?? [])}");
                return 0;

            default:
                Console.Error.WriteLine("hub [--nats URL] init | put-table F | delete-table UID | put-cert H CHAIN KEY | delete-cert H | stream NAME SUBJECT | status");
                return 2;
        }
    }

    private static string? CertificateKey(string hostname)
    {
        if (KeyEncoding.TryEncode(hostname, out var encoded))
            return $"servercert.{encoded}";

        Console.Error.WriteLine($"'{hostname}' has no KV key.");
        return null;
    }

    private static async Task<int> PutAsync(NatsKVContext kv, string key, byte[] value)
    {
        var revision = await (await kv.GetStoreAsync(Bucket)).PutAsync(key, value);
        Console.WriteLine($"put {Bucket}/{key} ({value.Length} bytes), revision {revision}");
        return 0;
    }

    private static async Task<int> DeleteAsync(NatsKVContext kv, string key)
    {
        await (await kv.GetStoreAsync(Bucket)).DeleteAsync(key);
        Console.WriteLine($"deleted {Bucket}/{key}");
        return 0;
    }
}
