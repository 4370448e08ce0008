using System;
using System.Collections.Generic;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// Keeps the store's server certificate links, one per hostname, in the certificate replica.
/// </summary>
public sealed class ServedCertificateWatcher : HostnameKeyWatcher<ServedCertificate>
{
    private readonly ServedCertificates _certificates;
    private readonly ILogger _logger;

    /// <summary>Connects to the bucket's server certificate keys and the replica they feed.</summary>
    public ServedCertificateWatcher(
        INatsConnection connection,
        ServedCertificates certificates,
        ILogger<ServedCertificateWatcher> logger)
        : base(connection, "servercert.", logger)
    {
        _certificates = certificates;
        _logger = logger;
    }

    /// <inheritdoc />
    protected override string What => "server certificates";

    /// <inheritdoc />
    protected override void Hold(string hostname, ServedCertificate value)
    {
        // The store keys a name's link under the name; one naming another would join a
        // certificate to a name it was never issued for.
        if (!string.Equals(hostname, value.Hostname, StringComparison.OrdinalIgnoreCase))
        {
            // The record is skipped, and any link held earlier for this hostname stays in place.
            _logger.LogWarning("The certificate stored for {Hostname} names {Named}, so the gateway does not serve it.",
                hostname, value.Hostname);
            return;
        }

        // Here value.Hostname equals the key's name apart from case.
        _certificates.Set(value);
    }

    /// <inheritdoc />
    protected override void Drop(string hostname) => _certificates.Remove(hostname);

    /// <inheritdoc />
    protected override IEnumerable<string> Held() => _certificates.Hostnames;

    /// <inheritdoc />
    protected override void Replayed() => _certificates.MarkRead();
}
