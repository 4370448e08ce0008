using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Fenvodor.Apim;

/// <summary>
/// Settings for the splitter, which takes connections from the entrance and passes each one to
/// the responder or the terminator.
///
/// The splitter listens itself, so it can keep taking connections for a while once the host
/// starts shutting down: <c>Fenvodor:Splitter:Drain</c> is how long it keeps taking them, and
/// <c>Fenvodor:Splitter:Finish</c> is how long a connection may stay open after that.
/// </summary>
public sealed class SplitterOptions
{
    public const string Section = "Fenvodor:Splitter";

    /// <summary>Where to listen for connections.</summary>
    public string Address { get; set; } = "0.0.0.0:8443";

    /// <summary>The host and port of the responder, which let-encrypt's checks are passed to.</summary>
    public string Responder { get; set; } = "apim:8443";

    /// <summary>The host and port of the terminator, which every other connection is passed to.</summary>
    public string Terminator { get; set; } = "terminator:8444";

    /// <summary>The addresses the entrance connects from.</summary>
    public string[]? ProxyFrom { get; set; }

    /// <summary>
    /// How many connections at once the splitter accepts. Connections over that count are closed
    /// and written to the refusal log.
    /// </summary>
    public int MaxConnections { get; set; } = 4096;

    /// <summary>How long after shutting down starts connections are still taken.</summary>
    public TimeSpan Drain { get; set; }

    /// <summary>The longest a connection may stay open once shutting down starts.</summary>
    public TimeSpan Finish { get; set; }
}

/// <summary>
/// Checks the splitter's settings as the host starts.
/// </summary>
internal sealed class SplitterOptionsValidation(string[] hostingUrls) : IValidateOptions<SplitterOptions>
{
    private const string Section = SplitterOptions.Section;
    private readonly string[] _hostingUrls = hostingUrls;

    /// <summary>
    /// Collects every problem before failing, so one start reports all bad settings together.
    /// </summary>
    public ValidateOptionsResult Validate(string? name, SplitterOptions options)
    {
        var problems = new List<string>();

        if (!IPEndPoint.TryParse(options.Address ?? string.Empty, out _))
        {
            problems.Add($"{Section}:Address is '{options.Address}', which isn't an address to listen on. "
                + "Write it as ADDRESS:PORT, such as 0.0.0.0:8443.");
        }

        if (!TryParseHostAndPort(options.Responder, out _))
        {
            problems.Add($"{Section}:Responder is '{options.Responder}', which isn't a host and port. "
                + "Write it as HOST:PORT, such as apim:8443.");
        }

        if (!TryParseHostAndPort(options.Terminator, out _))
        {
            problems.Add($"{Section}:Terminator is '{options.Terminator}', which isn't a host and port. "
                + "Write it as HOST:PORT, such as terminator:8444.");
        }

        // The splitter needs to know which addresses the entrance connects from.
        if (options.ProxyFrom is not { Length: > 0 })
        {
            problems.Add($"{Section}:ProxyFrom has no address, so the splitter can't tell who "
                + "a connection comes from. List the terminator by its IP address, such as 172.16.250.2.");
        }
        else if (options.ProxyFrom.FirstOrDefault(address => !IPAddress.TryParse(address, out _)) is { } notAddress)
        {
            problems.Add($"{Section}:ProxyFrom has '{notAddress}', which isn't an IP address. List the "
                + "terminator by its IP address, such as 172.16.250.2.");
        }

        // Because the count includes the new connection, a value under 1 would refuse every
        // connection.
        if (options.MaxConnections < 1)
        {
            problems.Add($"{Section}:MaxConnections must be 1 or more. Remove it to hold up to 4096 "
                + "connections at once.");
        }

        if (options.Drain < TimeSpan.Zero)
        {
            problems.Add($"{Section}:Drain is '{options.Drain}', which is no length of time. Write it as hh:mm:ss, such as "
                + "00:00:10, or remove it to accept no more connections at once.");
        }

        if (options.Finish < TimeSpan.Zero)
        {
            problems.Add($"{Section}:Finish is '{options.Finish}', which is no length of time. Write it as hh:mm:ss, such as "
                + "00:00:10, or remove it to end the connections at once.");
        }

        // The health check comes with no proxy protocol header, so the splitter's own addresses
        // must take the request as plain HTTP.
        if (_hostingUrls.FirstOrDefault(url => !IsPlainHttp(url)) is { } hostingUrl)
        {
            problems.Add($"The splitter's own address '{hostingUrl}' responds to its health check, "
                + "which needs plain HTTP. Set it to http://ADDRESS:PORT, such as http://0.0.0.0:8080.");
        }

        return problems.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(problems);
    }

    /// <summary>
    /// Reads HOST:PORT into a DNS endpoint, which is what keeps working when the host's
    /// address changes while the process is running.
    /// </summary>
    public static DnsEndPoint HostAndPort(string value) =>
        TryParseHostAndPort(value, out var endPoint) ? endPoint! : throw new FormatException($"'{value}' isn't a host and port.");

    /// <summary>
    /// Accepts HOST:PORT with a port from 1 to 65535. It splits at the last colon, so "[::1]:8443"
    /// gives host "::1" and port 8443, and "apim" with no colon fails because colon is -1.
    /// </summary>
    public static bool TryParseHostAndPort(string? value, out DnsEndPoint? endPoint)
    {
        endPoint = null;
        var colon = value?.LastIndexOf(':') ?? -1;

        // colon <= 0 also rejects ":8443", whose host would be empty. ushort bounds the port at
        // 65535, and port 0 is turned away.
        if (colon <= 0 || !ushort.TryParse(value.AsSpan(colon + 1), out var port) || port == 0)
        {
            return false;
        }

        // value isn't null here, because a null value left colon at -1 and returned above.
        var host = value![..colon];

        // A bracketed IPv6 address, as written inside the authority of an HTTP URL. The brackets
        // aren't part of what the DNS resolver parses, they're what tells it a colon belongs to
        // the address and not to the port number.
        if (host.StartsWith('[') && host.EndsWith(']'))
        {
            host = host[1..^1];
        }

        // A host that still holds a colon passes only when it parses as an IP address, so
        // "a:b:8443" fails. "[]:8443" leaves an empty host, which the length check catches.
        if (host.Length == 0
            || host.Any(char.IsWhiteSpace)
            || host.Contains(':', StringComparison.Ordinal) && !IPAddress.TryParse(host, out _))
        {
            return false;
        }

        endPoint = new DnsEndPoint(host, port);
        return true;
    }

    /// <summary>
    /// Whether a binding is plain HTTP and not a named pipe or Unix socket. The health check the
    /// splitter answers is plain HTTP.
    /// </summary>
    private static bool IsPlainHttp(string url)
    {
        try
        {
            var address = BindingAddress.Parse(url);

            return address.Scheme == "http" && !address.IsNamedPipe && !address.IsUnixPipe;
        }
        catch (FormatException)
        {
            // A URL that can't be parsed counts as not plain HTTP, so it is reported as a problem
            // and validation goes on.
            return false;
        }
    }
}

/// <summary>
/// Holds up the host's shutdown for the drain timeout once it starts stopping.
/// </summary>
internal sealed class SplitterStop(IOptions<SplitterOptions> options, TimeProvider time) : IHostedLifecycleService
{
    private readonly IOptions<SplitterOptions> _options = options;
    private readonly TimeProvider _time = time;

    /// <summary>
    /// 0 until StoppingAsync runs, then 1 from then on. It is read and written through Volatile so
    /// a read on another thread sees the change.
    /// </summary>
    private int _stopping;

    /// <summary>Whether the host has begun shutting down.</summary>
    public bool Stopping => Volatile.Read(ref _stopping) == 1;

    /// <summary>
    /// Waits for the drain timeout once shutting down starts, so the listener keeps taking
    /// connections that long.
    /// </summary>
    public async Task StoppingAsync(CancellationToken cancellationToken)
    {
        // Set before the wait, so Stopping is already true for the whole drain.
        Volatile.Write(ref _stopping, 1);

        try
        {
            // The host calls StoppingAsync before any hosted service's StopAsync, the one that
            // stops Kestrel included, so the listener stays open for this delay. The token is
            // cancelled when ShutdownTimeout runs out, which AddSplitterListeners raises to cover
            // Drain. A Drain of zero completes at once.
            await Task.Delay(_options.Value.Drain, _time, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // The host gave up waiting, and everything stops a little shorter as a result.
        }
    }

    public Task StartingAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
