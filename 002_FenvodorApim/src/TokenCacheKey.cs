namespace Fenvodor.Apim;

/// <summary>The fields the gateway's token cache bucket keys are made of, in that order: the tenant's environment, project, API and version.</summary>
public sealed record TokenCacheKey(string EnvironmentUid, string ProjectUid, string ApiUid, string Version)
{
    public static TokenCacheKey Parse(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        // Splits into at most four fields, so dots stay in Version. "e.p.a.1.2" gives Version
        // "1.2". A dot in an earlier field shifts the fields, and ToString then doesn't
        // round-trip.
        var fields = key.Split(Separator, 4);

        if (fields.Length != 4)
        {
            throw new FormatException(
                $"The gateway's token cache has a key '{key}' it can't read. This is a defect of the gateway. Report it with this exception.");
        }

        return new TokenCacheKey(fields[0], fields[1], fields[2], fields[3]);
    }

    public override string ToString()
    {
        return string.Join(Separator, [EnvironmentUid, ProjectUid, ApiUid, Version]);
    }

    private const char Separator = '.';
}
