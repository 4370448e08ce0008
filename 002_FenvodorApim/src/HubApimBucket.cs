using NATS.Client.Core;
using NATS.Client.KeyValueStore;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;

namespace Fenvodor.Apim;

static class HubApimBucket
{
    /// <summary>The domain's own apim bucket over the shared connection.</summary>
    /// <remarks>HubApi opens the same bucket and owns its settings, so this only opens it.</remarks>
    public static async Task<INatsKVStore> OpenAsync(NatsConnection connection, CancellationToken cancellationToken)
    {
        await connection.ConnectAsync().AsTask().WaitAsync(cancellationToken);

        // The "hub" domain sends every JetStream call to that domain's API, so the bucket is
        // looked up there, not on whichever server answered.
        var stores = new NatsKVContext(new NatsJSContext(connection,
            new NatsJSOpts(connection.Opts, null, "hub")));

        return await stores.GetStoreAsync("wk-apim", cancellationToken);
    }
}
