using Microsoft.Extensions.Configuration.Memory;
using Fenvodor.Nats;

namespace Fenvodor.Apim;

/// <summary>How an instance takes the settings its installation wrote.</summary>
public static class ApimInstance
{
    /// <summary>
    /// Adds the home directory's <see cref="GatewayEnvironmentFile.FileName"/> as the lowest source
    /// of configuration, so every other source outranks it. Only the names the file may grant are
    /// taken, read as environment variables are: <c>__</c> separates sections, and
    /// <c>ASPNETCORE_URLS</c> sets <c>urls</c>. Without the file, nothing is added.
    /// </summary>
    public static void Apply(ConfigurationManager configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        var file = Path.Combine(ApimOptions.HomeOf(configuration), GatewayEnvironmentFile.FileName);
        if (!File.Exists(file))
        {
            return;
        }

        var values = EnvironmentFile.Parse(File.ReadAllLines(file))
            .Where(variable => GatewayEnvironmentFile.Takes(variable.Key))
            .Select(variable => new KeyValuePair<string, string?>(KeyOf(variable.Key), variable.Value))
            .ToList();

        ((IConfigurationBuilder)configuration).Sources.Insert(0, new MemoryConfigurationSource { InitialData = values });
    }

    private static string KeyOf(string name) => EnvironmentFile.SameName(name, "ASPNETCORE_URLS")
        ? "urls"
        : name.Replace("__", ConfigurationPath.KeyDelimiter, StringComparison.Ordinal);
}
