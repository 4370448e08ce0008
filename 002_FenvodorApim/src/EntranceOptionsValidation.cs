/*
 * Validates ApimOptions, which AddEntrances registers with the host's own addresses. It checks
 * each entrance by position (name, duplicate name, listen URL, proxy addresses), then the default
 * entrance and the edge ranges. When entrances are set, it also requires the host's own addresses
 * to be plain HTTP. Every problem goes into one list, so a single start reports all of them, each
 * naming its configuration key and an example of a correct value.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Fenvodor.Contracts;

namespace Fenvodor.Apim;

/// <summary>
/// Fails the options at the start when an entrance, the default entrance, the edge ranges or the host's own addresses are set wrong.
/// </summary>
internal sealed class EntranceOptionsValidation : IValidateOptions<ApimOptions>
{
    /// <summary>
    /// Prefix of the configuration keys quoted in the messages.
    /// </summary>
    private const string Section = "Fenvodor:Apim";

    // The host's own addresses.
    private readonly string[] _hostingUrls;

    public EntranceOptionsValidation(string[] hostingUrls)
    {
        _hostingUrls = hostingUrls;
    }

    public ValidateOptionsResult Validate(string? name, ApimOptions options)
    {
        var errors = new List<string>();
        var entrances = options.Entrances ?? Array.Empty<ApimEntranceOptions>();

        for (var index = 0; index < entrances.Length; index++)
        {
            var entrance = entrances[index];
            // Invariant culture keeps the index in plain digits, giving the configuration key,
            // such as Fenvodor:Apim:Entrances:2.
            var path = string.Create(CultureInfo.InvariantCulture, $"{Section}:Entrances:{index}");

            if (!DocumentNames.IsValid(entrance.Name))
            {
                errors.Add($"{path}:Name is '{entrance.Name}', which can't name an entrance. Use a name such as public or internal.");
            }
            else if (entrances.Take(index).Any(other => other.Name == entrance.Name))
            {
                // Only earlier entrances are compared, so a duplicate is reported at its second
                // and later places. Names compare with ordinal ==, so public and Public both pass.
                // An invalid name skips this check.
                errors.Add($"{path}:Name is '{entrance.Name}' a second time. Name each entrance once.");
            }

            if (!IsListenUrl(entrance.Url))
            {
                errors.Add($"{path}:Url is '{entrance.Url}', which isn't an address to listen on. Write it as https://ADDRESS:PORT, such as https://0.0.0.0:8443, or http://ADDRESS:PORT for plain HTTP.");
            }

            // Only the first address that fails to parse is reported; a null list passes.
            if (entrance.ProxyFrom?.FirstOrDefault(address => !System.Net.IPAddress.TryParse(address, out _)) is { } proxy)
            {
                errors.Add($"{path}:ProxyFrom has '{proxy}', which isn't an IP address. List the proxy in front of the entrance by its IP address, such as 172.16.250.2.");
            }
        }

        if (!DocumentNames.IsValid(options.DefaultEntrance))
        {
            errors.Add($"{Section}:DefaultEntrance is '{options.DefaultEntrance}', which can't name an entrance. Remove it to use 'public'.");
        }

        // As with ProxyFrom, only the first range that fails to parse is named.
        if (ArrivalStep.RangesOf(options).FirstOrDefault(range => !System.Net.IPNetwork.TryParse(range, out _)) is { } edge)
        {
            errors.Add($"Fenvodor:Apim:EdgeRanges holds '{edge}', which is not an address range. List each range of the CDN as an address and prefix length, separated by commas, such as 173.245.48.0/20,103.21.244.0/22.");
        }

        // With entrances set, the host's own addresses serve only health, readiness and metrics, which need plain HTTP.
        if (entrances.Length > 0 && _hostingUrls.FirstOrDefault(url => !IsListenUrl(url) || ApimListeners.IsHttps(BindingAddress.Parse(url))) is { } secureHostingUrl)
        {
            // IsListenUrl is tested first, so BindingAddress.Parse never sees a URL it would throw
            // on. A URL that is not a listen URL at all is also reported by this message.
            errors.Add($"The gateway's own address '{secureHostingUrl}' serves health, readiness and metrics, which needs plain HTTP. Set it to http://ADDRESS:PORT, such as http://0.0.0.0:8080.");
        }

        // Fail carries every message at once, so reading the options fails until all are
        // corrected.
        return errors.Count > 0 ? ValidateOptionsResult.Fail(errors) : ValidateOptionsResult.Success;
    }

    private static bool IsListenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        try
        {
            var address = BindingAddress.Parse(url);

            // Only http and https pass, and pipes are refused because ListenOn binds by host and
            // port.
            return address.Scheme is "http" or "https" && address.Port is >= 0 and <= 65535 && !address.IsNamedPipe && !address.IsUnixPipe;
        }
        catch (FormatException)
        {
            // A malformed URL counts as invalid instead of throwing out of Validate.
            return false;
        }
    }
}
