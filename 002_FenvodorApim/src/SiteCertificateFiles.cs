using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;
using Fenvodor.Nats;

namespace Fenvodor.Apim;

/// <summary>
/// The certificate a site links, one file per site, in the instance's directory of tables beside
/// the files it reads and writes: a restart serves the certificate again without the gateway
/// having to send it a second time.
/// </summary>
public sealed class SiteCertificateFiles
{
    private const string FilePrefix = "servercert-";
    private const string FileSuffix = ".json";

    private static readonly JsonTypeInfo<ServedCertificate> s_certificate = FenvodorJson.TypeInfo<ServedCertificate>(FenvodorJson.Lenient);

    private readonly RouteTableFiles _tables;
    private readonly ILogger<SiteCertificateFiles> _logger;

    /// <summary>Creates the store of the saved certificates.</summary>
    /// <param name="tables">The files the tables are written under.</param>
    /// <param name="logger">Where an unreadable or unwritable file is written down.</param>
    public SiteCertificateFiles(RouteTableFiles tables, ILogger<SiteCertificateFiles> logger)
    {
        _tables = tables;
        _logger = logger;
    }

    /// <summary>The certificates saved earlier.</summary>
    public List<ServedCertificate> LoadAll()
    {
        var certificates = new List<ServedCertificate>();

        if (!Directory.Exists(_tables.TableDirectory))
        {
            return certificates;
        }

        // A certificate is taken only from the file its own hostname would be saved under.
        foreach (var file in Directory.EnumerateFiles(_tables.TableDirectory, FilePrefix + "*" + FileSuffix).Order(StringComparer.Ordinal))
        {
            try
            {
                var certificate = JsonSerializer.Deserialize<ServedCertificate>(File.ReadAllBytes(file), s_certificate);

                // A file is used only if its name is exactly what its own hostname would be saved
                // under, so a renamed or copied file, or one holding another site's certificate,
                // is skipped. A JSON null is skipped too.
                if (certificate != null && string.Equals(FileOf(certificate.Hostname), file, StringComparison.Ordinal))
                {
                    certificates.Add(certificate);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                _logger.LogWarning(e, "The saved certificate '{Path}' could not be read and is not served. The APIM instance serves it again once its site reaches the platform.", file);
            }
        }

        return certificates;
    }

    /// <summary>Saves or replaces the certificate of the site.</summary>
    /// <param name="certificate">The certificate of the site.</param>
    /// <param name="cancellationToken">The token the writing is stopped with.</param>
    public async Task SaveAsync(ServedCertificate certificate, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        var file = FileOf(certificate.Hostname);

        // A hostname that cannot be encoded is neither saved nor logged.
        if (file == null)
        {
            return;
        }

        try
        {
            // Created before every write, because a missing directory counts as nothing saved and
            // may not exist yet.
            RouteTableFiles.CreateOwnerOnly(_tables.TableDirectory);

            await AtomicFile.WriteOwnerOnlyAsync(file, JsonSerializer.SerializeToUtf8Bytes(certificate, s_certificate), cancellationToken);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "The certificate of {Hostname} could not be saved in '{Directory}', so a restart without the site's link would not serve it. Make the directory writable for the APIM instance.", certificate.Hostname, _tables.TableDirectory);
        }
    }

    /// <summary>Deletes the saved certificate of the site, when no table of the gateway names it any longer.</summary>
    /// <param name="hostname">The hostname of the site.</param>
    public void Delete(string hostname)
    {
        var file = FileOf(hostname);

        if (file == null)
        {
            return;
        }

        try
        {
            // A missing file is not an error here, so deleting a site that was never saved does
            // nothing.
            File.Delete(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "The saved certificate of {Hostname}, which no table of the gateway names, could not be deleted. Delete the file '{Path}' by hand.", hostname, file);
        }
    }

    // The hostname decides the file name, so it is narrowed to a single, safely encoded name
    // first: a name must never step out of the directory. A name that cannot be encoded gets
    // no file.
    private string? FileOf(string hostname)
    {
        // Lowercased first, so hostnames that differ only in case share one file and replace each
        // other.
        return KeyEncoding.TryEncode(hostname.ToLowerInvariant(), out var encoded)
            ? Path.Combine(_tables.TableDirectory, FilePrefix + encoded + FileSuffix)
            : null;
    }
}
