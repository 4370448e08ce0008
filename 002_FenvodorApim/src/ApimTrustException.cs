namespace Fenvodor.Apim;

/// <summary>A certificate authority's chain or trusted certificates are not readable PEM.</summary>
public sealed class ApimTrustException : Exception
{
    public ApimTrustException(string message)
        : base(message)
    {
    }

    public ApimTrustException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
