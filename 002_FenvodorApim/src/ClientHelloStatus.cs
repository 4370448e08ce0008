namespace Fenvodor.Apim;

/// <summary>What <see cref="ClientHelloReader.TryRead"/> made of the bytes it was given.</summary>
public enum ClientHelloStatus
{
    /// <summary>A whole ClientHello was read.</summary>
    Read,

    /// <summary>The bytes so far may begin a ClientHello; more are needed to tell.</summary>
    NeedMore,

    /// <summary>The bytes are not a TLS ClientHello, or not one this reads.</summary>
    NotTls
}
