namespace Fenvodor.Apim;

/// <summary>
/// One entrance an instance listens on: its name, the address it listens at, and the proxies in
/// front of it that may say who a connection is from.
/// </summary>
public sealed class ApimEntranceOptions
{
    /// <summary>The entrance's name, which route tables list to be exposed on it.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The address to listen on, such as <c>https://0.0.0.0:8443</c>.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// The IP addresses of the proxies that precede each connection with a PROXY protocol v2
    /// header; unset, the entrance reads no header.
    /// </summary>
    public string[]? ProxyFrom { get; set; }
}
