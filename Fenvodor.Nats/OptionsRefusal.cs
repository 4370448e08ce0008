using Microsoft.Extensions.Options;

namespace Fenvodor.Nats;

/// <summary>The text of a start refused for its settings.</summary>
public static class OptionsRefusal
{
    /// <summary>
    /// The failures of an <see cref="OptionsValidationException"/>, the exception itself or one it wraps, one per
    /// line; null for any other exception.
    /// </summary>
    public static string? Of(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is OptionsValidationException refused)
            {
                return string.Join(Environment.NewLine, refused.Failures);
            }
        }

        return null;
    }
}
