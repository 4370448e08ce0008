using Microsoft.Extensions.Configuration;

namespace Fenvodor.Nats;

/// <summary>Refuses to start on the settings an earlier release's <c>fenvodor-backend init</c> wrote.</summary>
public static class LegacySettingsGuard
{
    /// <summary>
    /// The section that marks those settings: the earlier release kept them under <c>Fenvodor:Backend</c>
    /// (<c>Fenvodor__Backend__*</c> in the environment), which nothing reads any more.
    /// </summary>
    public const string LegacySection = "Fenvodor:Backend";

    /// <summary>
    /// When the environment or the arguments set anything under <see cref="LegacySection"/>, explains on standard
    /// error, naming <paramref name="legacySource"/>, and returns true.
    /// </summary>
    public static bool Refuses(string[] args, string legacySource)
    {
        var settings = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
        var legacy = settings.GetSection(LegacySection).AsEnumerable()
            .Where(setting => setting.Value is not null)
            .Select(setting => setting.Key)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (legacy.Count == 0)
        {
            return false;
        }

        Console.Error.WriteLine(
            $"The gateway does not start with {legacySource}: it sets {string.Join(", ", legacy)}. Remove those settings and set the gateway under Fenvodor:Apim and Fenvodor:Nats instead.");
        return true;
    }
}
