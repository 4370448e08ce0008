using System.Diagnostics;

namespace Fenvodor.Nats;

/// <summary>Runs a watch again after every end, backing off between attempts, until shutdown.</summary>
public static class NatsLoop
{
    /// <summary>The first wait after an attempt ends.</summary>
    public static TimeSpan MinimumRetry { get; } = TimeSpan.FromSeconds(1);

    /// <summary>The longest wait between attempts.</summary>
    public static TimeSpan MaximumRetry { get; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Repeats <paramref name="attempt"/> until <paramref name="stoppingToken"/> is canceled. After each end it calls
    /// <paramref name="ended"/> with the failure (null when the attempt returned) and the wait before the next
    /// attempt, which doubles from <paramref name="minimumRetry"/> up to <paramref name="maximumRetry"/>. Never throws.
    /// </summary>
    public static async Task RunForeverAsync(
        Func<CancellationToken, Task> attempt,
        Action<Exception?, TimeSpan> ended,
        TimeSpan minimumRetry,
        TimeSpan maximumRetry,
        CancellationToken stoppingToken)
    {
        var wait = minimumRetry;

        while (!stoppingToken.IsCancellationRequested)
        {
            var started = Stopwatch.GetTimestamp();
            Exception? failure = null;

            try
            {
                await attempt(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            if (stoppingToken.IsCancellationRequested)
            {
                return;
            }

            // An attempt that ran longer than the longest wait worked for a while, so the backoff starts over.
            if (Stopwatch.GetElapsedTime(started) > maximumRetry)
            {
                wait = minimumRetry;
            }

            ended(failure, wait);

            try
            {
                await Task.Delay(wait, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            wait = TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, maximumRetry.Ticks));
        }
    }
}
