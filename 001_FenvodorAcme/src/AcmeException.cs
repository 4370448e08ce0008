using System;

namespace Fenvodor.Acme;

/// <summary>
/// A refusal by the certificate authority or a failure to reach it, carrying what the
/// authority said about it so the caller can decide what to do next.
/// </summary>
public sealed class AcmeException : Exception
{
    /// <summary>
    /// Status stays zero and Type null here, so BadNonce is false.
    /// </summary>
    public AcmeException()
    {
    }

    public AcmeException(string message)
        : base(message)
    {
    }

    public AcmeException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// This is the only constructor that sets Type and Status; it is used for replies the authority
    /// refused.
    /// </summary>
    public AcmeException(string message, string? type, int status)
        : base(message)
    {
        // BadNonce compares this exactly, so a missing type never reads as a nonce refusal.
        Type = type;
        Status = status;
    }

    /// <summary>
    /// The problem type the authority named, when it named one.
    /// </summary>
    public string? Type { get; }

    /// <summary>
    /// The HTTP status of the response the exception was read from, zero where none was.
    /// </summary>
    public int Status { get; }

    /// <summary>
    /// When the authority asked for the request to be tried again, taken from the
    /// <c>Retry-After</c> header of its reply.
    /// </summary>
    public DateTimeOffset? RetryAt { get; init; }

    /// <summary>
    /// Set where the authority refused the account itself rather than the request.
    /// </summary>
    public bool AccountRefused { get; init; }

    /// <summary>
    /// A refusal of the nonce the request arrived with — the one failure with a defined
    /// recovery, which is to ask for a fresh nonce and send the same request again.
    /// </summary>
    public bool BadNonce => Type == "urn:ietf:params:acme:error:badNonce";
}
