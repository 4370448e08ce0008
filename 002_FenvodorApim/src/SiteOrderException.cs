using System;

namespace Fenvodor.Apim;

/// <summary>The ACME order for a site's certificate failed.</summary>
public sealed class SiteOrderException : Exception
{
    public SiteOrderException()
    {
    }

    public SiteOrderException(string message) : base(message)
    {
    }

    public SiteOrderException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Only this constructor sets WaitsForLink; the other three always leave it false.
    /// </summary>
    public SiteOrderException(string message, bool waitsForLink) : base(message)
    {
        WaitsForLink = waitsForLink;
    }

    /// <summary>Whether the order can wait for the link to come back.</summary>
    public bool WaitsForLink { get; }
}
