using System.Net.Http;

namespace Fenvodor.Apim;

/// <summary>
/// The clients which POST to an API version's token endpoint: the gateway's shared client when the version names no TLS settings, otherwise one per CA set, cached by its
/// fingerprint and disposed once idle for an hour.
/// </summary>
internal sealed class TokenEndpointClients(IHttpClientFactory clients, TimeProvider time, UpstreamGuard guard)
{
    public HttpClient For(UpstreamTls? tls)
    {
        // The factory owns this client's handler lifetime, so it isn't cached here.
        if (tls is null)
        {
            return clients.CreateClient("fenvodor-upstream-tokens");
        }

        var now = time.GetUtcNow();

        lock (_lock)
        {
            // Since .NET Core 3.0, Dictionary.Remove during enumeration doesn't invalidate the
            // enumerator.
            foreach (var cached in _byFingerprint)
            {
                // The fingerprint being asked for is never evicted, however long it has been idle.
                if (now - cached.Value.LastUsed > s_idle && !string.Equals(cached.Key, tls.Fingerprint, StringComparison.Ordinal))
                {
                    _byFingerprint.Remove(cached.Key);
                    cached.Value.Client.Dispose();
                }
            }

            if (!_byFingerprint.TryGetValue(tls.Fingerprint, out var entry))
            {
                var handler = guard.Guarded(tls.TokenHandler(), "the token endpoint of an API version", null);

                // The client owns the guarded handler and disposes it along with itself when
                // evicted.
                entry = new Entry(new HttpClient(handler));
                _byFingerprint.Add(tls.Fingerprint, entry);
            }

            entry.LastUsed = now;

            return entry.Client;
        }
    }

    private static readonly TimeSpan s_idle = TimeSpan.FromHours(1);

    private readonly Lock _lock = new();
    private readonly Dictionary<string, Entry> _byFingerprint = new(StringComparer.Ordinal);

    private sealed class Entry(HttpClient client)
    {
        public HttpClient Client { get; } = client;

        public DateTimeOffset LastUsed { get; set; }
    }
}
