namespace Fenvodor.Apim;

/// <summary>
/// One APIM instance's own settings: which instance this is, where it keeps its files, and how
/// it takes its calls.
/// </summary>
public sealed class ApimOptions
{
    /// <summary>
    /// The options' section of configuration.
    /// </summary>
    public const string Section = "Fenvodor:Apim";

    /// <summary>
    /// The host setting naming the directory this instance keeps its files in.
    /// </summary>
    public const string HomeVariable = "FENVODOR_HOME";

    /// <summary>
    /// The directory an instance falls back to on a platform other than Windows when the host
    /// names none.
    /// </summary>
    public const string DefaultHome = "/var/lib/fenvodor";

    /// <summary>
    /// The lowest instance number a gateway may have.
    /// </summary>
    public const int FirstInstance = 1;

    /// <summary>
    /// The message a startup fails with when an enrolled instance has no enrolment name, checked
    /// by <see cref="ApimServiceCollectionExtensions.AddApimOptions"/> and by
    /// <see cref="InstanceName"/>.
    /// </summary>
    public const string EnrolmentNameMissing = "The setting Fenvodor:Apim:EnrolmentName is empty, and an APIM instance at a site takes its name from its enrolment. Install the site's bundle again, whose gateway.env has the name.";

    /// <summary>
    /// This gateway's instance number, which its credential file is named after.
    /// </summary>
    public int InstanceId { get; set; } = 1;

    /// <summary>
    /// The directory this instance keeps its files in, set from <see cref="HomeOf"/> at startup.
    /// </summary>
    public string Home { get; set; } = ApimOptions.DefaultHome;

    /// <summary>
    /// The largest request body the web server accepts, in bytes. Unset, the web server keeps its
    /// own limit.
    /// </summary>
    public System.Nullable<long> MaxRequestBodySize { get; set; }

    /// <summary>
    /// The share of calls the gateway keeps a trace of, from 0 to 1.
    /// </summary>
    public double TraceSampleRatio { get; set; } = 1;

    /// <summary>
    /// The name of the entrance calls arrive on by default.
    /// </summary>
    public string DefaultEntrance { get; set; } = "public";

    /// <summary>
    /// The entrances this instance listens on.
    /// </summary>
    public ApimEntranceOptions[] Entrances { get; set; }

    /// <summary>
    /// The networks of the edge nodes that may name an arrival's caller, in CIDR notation and
    /// joined by a comma where a setting names more than one. Anything else that names a caller
    /// this way has it dropped before any rule reads it.
    /// </summary>
    public string[] EdgeRanges { get; set; }

    /// <summary>
    /// How this instance was enrolled at a site. When set, <see cref="InstanceName"/> answers with
    /// <see cref="EnrolmentName"/>.
    /// </summary>
    public string? Enrolment { get; set; }

    /// <summary>
    /// The name the site minted this instance's enrolment with, percent-encoded.
    /// </summary>
    public string? EnrolmentName { get; set; }

    /// <summary>
    /// How a site instance serves its route tables without its link.
    /// </summary>
    public ApimOfflineStartOptions OfflineStart { get; set; } = new();

    public string? AffinityKey { get; set; }

    /// <summary>
    /// The directory a process of this instance keeps its files in: the one
    /// <see cref="HomeVariable"/> names where the host sets it, and otherwise the platform's
    /// default directory.
    /// </summary>
    public static string HomeOf(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // An empty value counts as unset and falls through to the platform's default.
        var home = configuration[HomeVariable];

        if (!string.IsNullOrEmpty(home))
        {
            return home;
        }

        return OperatingSystem.IsWindows() ? GatewayEnvironmentFile.WindowsHome : DefaultHome;
    }

    /// <summary>
    /// The name this instance is known by and enrols under, stable across restarts either way:
    /// the name a site minted, when there is one, or this instance's number.
    /// </summary>
    public string InstanceName
    {
        get
        {
            // An empty Enrolment counts as unset, so such an instance is named by its number.
            if (Enrolment is { Length: > 0 })
            {
                // The stored name is percent-encoded: "site%20a" reads as "site a". A missing name
                // throws even where startup validation was skipped.
                return EnrolmentName is { Length: > 0 } name
                    ? System.Uri.UnescapeDataString(name)
                    : throw new System.InvalidOperationException(EnrolmentNameMissing);
            }

            // Invariant formatting keeps the name the same under any culture: InstanceId 3 gives
            // "hub-3".
            return System.FormattableString.Invariant($"hub-{InstanceId}");
        }
    }
}

/// <summary>
/// A site instance's settings for serving its route tables without its link.
/// </summary>
public sealed class ApimOfflineStartOptions
{
    /// <summary>
    /// The default of <see cref="MaxAge"/>: a day.
    /// </summary>
    public static readonly System.TimeSpan DefaultMaxAge = System.TimeSpan.FromHours(24);

    /// <summary>
    /// How long a site instance serves its route tables without its link.
    /// </summary>
    public System.TimeSpan MaxAge { get; set; } = DefaultMaxAge;
}
