using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace Fenvodor.Apim;

/// <summary>
/// Takes the addresses the hosting settings declare away from Kestrel.
/// </summary>
/// <remarks>
/// Kestrel would bind the addresses of <c>urls</c>, <c>http_ports</c> and <c>https_ports</c> itself, read from
/// the configuration and the <c>ASPNETCORE_</c> variables. They are read here instead, so the host can bind
/// them its own way, and the settings are overridden so that Kestrel binds none of them.
/// </remarks>
public static class HostingAddresses
{
    /// <summary>Reports the declared addresses, in order, and leaves Kestrel none to bind.</summary>
    /// <remarks>
    /// <c>urls</c> wins when it is set; otherwise the HTTP and HTTPS ports are listed on every
    /// interface, and with neither the result is <c>http://*:8080</c>.
    /// </remarks>
    public static string[] Take(WebApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        var configuration = builder.Configuration;

        var fromConfiguration = configuration[WebHostDefaults.ServerUrlsKey];
        string[] declared;
        // An empty urls value counts as unset and falls through to the ports.
        if (fromConfiguration is { Length: > 0 })
        {
            declared = Split(fromConfiguration);
        }
        else
        {
            string[] plain = [..Split(configuration[WebHostDefaults.HttpPortsKey]).Select(port => $"http://*:{port}")];
            string[] secure = [..Split(configuration[WebHostDefaults.HttpsPortsKey]).Select(port => $"https://*:{port}")];

            declared = plain.Length + secure.Length > 0 ? [..plain, ..secure] : ["http://*:8080"];
        }

        // A lone separator names no address, so Kestrel binds none of its own.
        builder.WebHost.UseSetting(WebHostDefaults.ServerUrlsKey, ";");
        builder.WebHost.UseSetting(WebHostDefaults.HttpPortsKey, string.Empty);
        builder.WebHost.UseSetting(WebHostDefaults.HttpsPortsKey, string.Empty);

        return declared;
    }

    /// <summary>
    /// Entries are trimmed and empty ones are dropped, so "80; ;443" gives two ports and null gives
    /// none.
    /// </summary>
    private static string[] Split(string? list) => list?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
}
