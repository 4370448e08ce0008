using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Fenvodor.Acme.Example;

/// <summary>
/// One certificate from a local pebble, end to end: account, order, dns-01 answered through
/// pebble-challtestsrv, finalize, download, revoke. Start the pair with <c>.ci/pebble /tmp/pebble</c>.
/// <para/>
/// Arguments: directory URL, pebble TLS certificate, name to order, challtestsrv management URL.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var directory = new Uri(args.ElementAtOrDefault(0) ?? "https://127.0.0.1:14000/dir");
        using var trusted = X509CertificateLoader.LoadCertificateFromFile(args.ElementAtOrDefault(1) ?? "/tmp/pebble/cert.pem");
        var name = args.ElementAtOrDefault(2) ?? "example.test";
        var management = new Uri(args.ElementAtOrDefault(3) ?? "http://127.0.0.1:8055");

        // pebble's TLS certificate is self-made: exactly that certificate is trusted, nothing else.
        using var http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.RawData.AsSpan().SequenceEqual(trusted.RawData) == true,
        });
        using var acme = new AcmeClient(http, directory, ECDsa.Create(ECCurve.NamedCurves.nistP256), null);
        var cancellationToken = CancellationToken.None;

        Console.WriteLine($"account {await acme.NewAccountAsync(null, null, false, cancellationToken)}");
        var order = await acme.NewOrderAsync([name], null, cancellationToken);

        // dns-01 for real: the TXT value goes to challtestsrv, the DNS server pebble asks.
        var host = new { host = $"_acme-challenge.{name}." };
        foreach (var url in order.Authorizations)
        {
            var offer = (await acme.AuthorizationAsync(url, cancellationToken)).Offer("dns-01")
                        ?? throw new AcmeException($"No dns-01 challenge offered for {name}.");
            var value = AcmeJws.DnsValue(acme.KeyAuthorization(offer.Token));
            (await http.PostAsJsonAsync(new Uri(management, "set-txt"), new { host.host, value }, cancellationToken)).EnsureSuccessStatusCode();
            await acme.RespondAsync(offer.Url, cancellationToken);

            var authorization = await Until(() => acme.AuthorizationAsync(url, cancellationToken), a => a.Status != "pending");
            if (authorization.Status != "valid")
            {
                throw new AcmeException($"{name}: {authorization.Status} {authorization.Error}");
            }
        }

        order = await Until(() => acme.OrderAsync(order.Url, cancellationToken), o => o.Status != "pending");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await acme.FinalizeAsync(order, AcmeCertificates.RequestFor(key, name), cancellationToken);
        order = await Until(() => acme.OrderAsync(order.Url, cancellationToken), o => o.Status is not ("ready" or "processing"));
        if (order.Certificate is not { } certificateUrl)
        {
            throw new AcmeException($"{name}: order {order.Status} {order.Error}");
        }

        var chain = await acme.CertificateAsync(certificateUrl, cancellationToken);
        Console.WriteLine(chain);

        (await http.PostAsJsonAsync(new Uri(management, "clear-txt"), host, cancellationToken)).EnsureSuccessStatusCode();

        using var certificate = X509Certificate2.CreateFromPem(chain);
        await acme.RevokeAsync(certificate.RawData, cancellationToken);
        Console.WriteLine("revoked");
        return 0;
    }

    /// <summary>
    /// Reads again every half second, at most a minute, until <paramref name="done"/> holds.
    /// </summary>
    private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var attempt = 0; ; attempt++)
        {
            var value = await read();
            if (done(value) || attempt == 120)
            {
                return value;
            }

            await Task.Delay(500);
        }
    }
}
