using System.Net;
using System.Net.Http.Headers;
using OpenTelemetry.Exporter;

namespace Fenvodor.Nats.Telemetry;

/// <summary>
/// Where OTLP exports go: <c>{endpoint}/v1/{signal}</c> over HTTP/protobuf with <c>Authorization: Bearer {token}</c>.
/// Endpoint, token and <c>sends</c> are read at each export, so a target may gain its address after the exporters
/// exist; until then, and for a signal <c>sends</c> refuses, exports are dropped.
/// </summary>
public sealed class IngestTarget(Func<string?> token, Func<Uri?> endpoint, Func<string, bool> sends)
{
    private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(10);

    private readonly Func<string?> _token = token;
    private readonly Func<Uri?> _endpoint = endpoint;
    private readonly Func<string, bool> _sends = sends;

    /// <summary>Options for an OTLP exporter of <paramref name="signal"/> (<c>traces</c>, <c>metrics</c> or <c>logs</c>).</summary>
    public OtlpExporterOptions ExporterOptions(string signal) => new()
    {
        Protocol = OtlpExportProtocol.HttpProtobuf,
        // The address is set again on every request; this one only has to be absolute.
        Endpoint = AddressOf(signal) ?? new Uri($"http://127.0.0.1/v1/{signal}"),
        TimeoutMilliseconds = (int)s_timeout.TotalMilliseconds,
        HttpClientFactory = () => new HttpClient(new Addressing(this, signal)) { Timeout = s_timeout },
    };

    private Uri? AddressOf(string signal)
        => _endpoint() is { } address ? new Uri(address.AbsoluteUri.TrimEnd('/') + "/v1/" + signal) : null;

    /// <summary>Points each export at the target as it stands, or answers it as accepted without sending it.</summary>
    private sealed class Addressing(IngestTarget target, string signal) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
            => Address(request) ? base.Send(request, cancellationToken) : Dropped(request);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Address(request) ? base.SendAsync(request, cancellationToken) : Task.FromResult(Dropped(request));

        private bool Address(HttpRequestMessage request)
        {
            if (!target._sends(signal) || target.AddressOf(signal) is not { } address)
            {
                return false;
            }

            request.RequestUri = address;
            request.Headers.Authorization = target._token() is { Length: > 0 } bearer ? new AuthenticationHeaderValue("Bearer", bearer) : null;
            return true;
        }

        private static HttpResponseMessage Dropped(HttpRequestMessage request) => new(HttpStatusCode.OK) { RequestMessage = request };
    }
}
