namespace Fenvodor.Acme;

/// <summary>
/// When the certificate authority said a failed call may be tried again.
/// </summary>
public static class AcmeRetry
{
    /// <summary>
    /// The <see cref="AcmeException.RetryAt"/> of the failure or of an exception it wraps, kept
    /// between <paramref name="now"/> and <paramref name="ceiling"/>; null where none names a time.
    /// </summary>
    public static DateTimeOffset? Named(Exception failure, DateTimeOffset now, DateTimeOffset ceiling)
    {
        for (Exception? current = failure; current is not null; current = current.InnerException)
        {
            if (current is AcmeException { RetryAt: { } at })
            {
                return at < now ? now : at > ceiling ? ceiling : at;
            }
        }

        return null;
    }
}
