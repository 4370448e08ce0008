using System;

namespace Fenvodor.Apim;

/// <summary>
/// Every address an upstream resolved to was refused by the gateway's upstream guard,
/// so no connection was made.
/// </summary>
public sealed class UpstreamBlockedException : System.IO.IOException
{
    /// <summary>
    /// Because it is an IOException, code that handles I/O failures also catches a refused
    /// connection.
    /// </summary>
    public UpstreamBlockedException()
    {
    }

    public UpstreamBlockedException(string message)
        : base(message)
    {
    }

    public UpstreamBlockedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
