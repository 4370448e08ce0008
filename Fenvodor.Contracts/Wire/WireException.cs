namespace Fenvodor.Contracts.Wire;

/// <summary>A message on the site's link that can't be read.</summary>
public sealed class WireException : Exception
{
    /// <summary>A message that can't be read, for the reason given.</summary>
    public WireException(string message)
        : base(message)
    {
    }

    /// <summary>A message that can't be read, for the reason given and the failure that showed it.</summary>
    public WireException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
