namespace Fenvodor.Apim;

/// <summary>
/// What a TLS caller asked for in the opening hello, read off the wire.
/// </summary>
/// <param name="ServerName">
/// The server_name extension — RFC 3546's (now 6066) SNI — lowercased, or <see langword="null"/>
/// when the caller sent none.
/// </param>
/// <param name="Protocols">The ALPN extension's protocol names, in the caller's order.</param>
public sealed record ClientHello(string ServerName, string[] Protocols);
