using System.Diagnostics.CodeAnalysis;
using System.Net;
using Microsoft.Extensions.Logging;

namespace Fenvodor.Apim;

/// <summary>
/// Shortens the log lines a burst of closed connections writes.
/// </summary>
/// <remarks>
/// <para>
/// A port scan closes many connections in a short time, and a line for every one of them
/// buries the incidents the log is for.
/// </para>
/// <para>
/// The lines may be written concurrently, so each line registers itself before it is
/// written, under a lock long enough for the registration alone.
/// </para>
/// </remarks>
internal sealed class RefusedConnectionLog
{
    /// <summary>How long after a line the same line repeats in full.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);

    private readonly TimeProvider _time;
    private readonly ILogger<RefusedConnectionLog> _logger;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, (DateTimeOffset Last, int Suppressed)> _lines = new(StringComparer.Ordinal);

    public RefusedConnectionLog(TimeProvider time, ILogger<RefusedConnectionLog> logger)
    {
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Writes the line a closed connection warrants, unless
    /// <paramref name="reason"/> is one such just written.
    /// </summary>
    /// <remarks>
    /// The reason must be the same for like lines, or they would never coalesce. The address
    /// is logged apart from it, as a structured value.
    /// </remarks>
    public void Closed(IPAddress caller, string reason, LogLevel level)
    {
        int suppressed;

        using (_lock.EnterScope())
        {
            var now = _time.GetUtcNow();
            // Last moves only when a full line is written, so suppressed lines never extend the
            // window. Lines at 0, 3, 7 and 12 seconds write at 0, count the next two, then write
            // at 12 reporting 2.
            if (_lines.TryGetValue(reason, out var earlier) && now - earlier.Last < Interval)
            {
                _lines[reason] = earlier with { Suppressed = earlier.Suppressed + 1 };
                return;
            }

            // For a reason not seen before, earlier keeps its default, so Suppressed is 0 and the
            // plain line is written.
            suppressed = earlier.Suppressed;
            _lines[reason] = (now, 0);
        }

        // The line is written outside the lock, so a slow log sink holds up no other caller's
        // registration.
        if (suppressed == 0)
        {
            _logger.Log(level, "A connection from {Caller} was closed: {Reason}", caller, reason);
        }
        else
        {
            _logger.Log(level, "A connection from {Caller} was closed: {Reason} {Since} more were closed for the same reason since the previous line.", caller, reason, suppressed);
        }
    }
}
