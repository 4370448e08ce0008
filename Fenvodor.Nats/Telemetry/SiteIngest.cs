namespace Fenvodor.Nats.Telemetry;

/// <summary>A site's telemetry route: its exporters send to the local collector, which forwards with the ingest token.</summary>
public sealed class SiteIngest
{
    /// <summary>Routes through <paramref name="collector"/>, which forwards with <paramref name="token"/>.</summary>
    public SiteIngest(string? token, SiteCollector collector)
    {
        Token = token;
        Collector = collector;
        collector.Token = token;
    }

    /// <summary>The site's ingest token.</summary>
    public string? Token { get; }

    /// <summary>The collector's local address; null until it is started.</summary>
    public Uri? Endpoint => Collector.Endpoint;

    /// <summary>The local collector.</summary>
    public SiteCollector Collector { get; }

    /// <summary>Whether exports of a signal are sent: only with a token and a started collector.</summary>
    public bool Sends(string signal) => !string.IsNullOrEmpty(Token) && Endpoint is not null;
}
