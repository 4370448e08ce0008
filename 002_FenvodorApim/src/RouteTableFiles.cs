using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Fenvodor.Contracts;
using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// The route tables this instance served last, one file per gateway in the table directory under
/// <see cref="ApimOptions.Home"/>, so a restart serves them before the platform's copies arrive. The directory
/// also holds the site's certificate and account files, which are not read here.
/// </summary>
public sealed class RouteTableFiles
{
    private const string FilePrefix = "routetable-";
    private const string FileSuffix = ".json";

    private static readonly JsonTypeInfo<RouteTable> s_table = FenvodorJson.TypeInfo<RouteTable>(FenvodorJson.Lenient);

    private readonly ILogger<RouteTableFiles> _logger;

    /// <summary>Creates the store of the saved route tables.</summary>
    public RouteTableFiles(IOptions<ApimOptions> options, ILogger<RouteTableFiles> logger)
    {
        TableDirectory = Path.Combine(options.Value.Home, "routetables");
        _logger = logger;
    }

    /// <summary>The directory the tables, and the site's certificate and account files, are kept in.</summary>
    public string TableDirectory { get; }

    /// <summary>Whether a gateway's id can name its file: letters, digits, '-' and '_' only.</summary>
    public static bool IsFileName(string gatewayUid)
        => gatewayUid is { Length: > 0 and <= 200 } && gatewayUid.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>Creates the directory, readable by its owner only where the platform has file modes.</summary>
    public static void CreateOwnerOnly(string directory)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
        }
        else
        {
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    /// <summary>The saved tables by gateway id. A file that can't be read, or holds another gateway's table, is skipped.</summary>
    public IReadOnlyDictionary<string, RouteTable> LoadAll()
    {
        var tables = new Dictionary<string, RouteTable>(StringComparer.Ordinal);

        if (!Directory.Exists(TableDirectory))
        {
            return tables;
        }

        foreach (var file in Directory.EnumerateFiles(TableDirectory, FilePrefix + "*" + FileSuffix).Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileName(file);
            var gatewayUid = name[FilePrefix.Length..^FileSuffix.Length];

            if (!IsFileName(gatewayUid))
            {
                continue;
            }

            try
            {
                var table = JsonSerializer.Deserialize(File.ReadAllBytes(file), s_table);

                // A renamed or copied file is not served under another gateway's id.
                if (table is not null && string.Equals(table.GatewayUid, gatewayUid, StringComparison.Ordinal))
                {
                    tables[gatewayUid] = table;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                _logger.LogWarning(e, "The saved route table '{Path}' could not be read and is not served until the platform sends the gateway's table again.", file);
            }
        }

        return tables;
    }

    /// <summary>Saves or replaces the gateway's table; a failure is logged, and the table stays served.</summary>
    public async Task SaveAsync(RouteTable table, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(table);

        if (!IsFileName(table.GatewayUid))
        {
            return;
        }

        try
        {
            CreateOwnerOnly(TableDirectory);
            await AtomicFile.WriteOwnerOnlyAsync(FileOf(table.GatewayUid),
                JsonSerializer.SerializeToUtf8Bytes(table, s_table), cancellationToken);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "The route table of gateway '{Gateway}' could not be saved in '{Directory}', so a restart without the platform would not serve it. Make the directory writable for the APIM instance.", table.Gateway, TableDirectory);
        }
    }

    /// <summary>Deletes the gateway's saved table, if there is one.</summary>
    public void Delete(string gatewayUid)
    {
        if (!IsFileName(gatewayUid) || !Directory.Exists(TableDirectory))
        {
            return;
        }

        try
        {
            File.Delete(FileOf(gatewayUid));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "The saved route table of gateway '{GatewayUid}' could not be deleted, so a restart may serve it again. Delete the file '{Path}' by hand.", gatewayUid, FileOf(gatewayUid));
        }
    }

    private string FileOf(string gatewayUid) => Path.Combine(TableDirectory, FilePrefix + gatewayUid + FileSuffix);
}
