using System.Security.Cryptography.X509Certificates;
using System.Net;

namespace Fenvodor.Apim;

/// <summary>
/// What an entrance learned about who is on the other end of a connection, when the isolated side
/// is behind the public one: which load balancer it came through, and what the call from there
/// really was. Nothing at all for a connection straight from its entrance, and nothing is ever
/// defaulted — an unread <see cref="ProxiedBy"/> promises nothing (see
/// <c>ConnectionTrust.Trusts</c>).
/// </summary>
public sealed class EntranceConnectionFeature
{
    /// <summary>
    /// A null entrance is the name-less kind. Every other field stays unset until
    /// EntranceConnection reads a PROXY header or a hello.
    /// </summary>
    public EntranceConnectionFeature(string entrance)
    {
        Entrance = entrance;
        // Empty rather than null, so a connection with no hello read, non-TLS or on a name-less
        // entrance, still enumerates no protocols. ProxiedBy stays null unless an allowlisted peer
        // sent a header, and ServerName stays null without SNI.
        Protocols = [];
    }

    /// <summary>
    /// The entrance the connection was accepted on, or <see langword="null"/> on an entrance that
    /// serves no name. A connection on a named entrance that never says which it is has no
    /// gateway; on one that serves no name the question is not asked at all.
    /// </summary>
    public string Entrance { get; }

    /// <summary>
    /// Whether the entrance serves no name — its endpoints are group names, reserved for
    /// runtime-made requests, which are answered with status alone or a certificate challenge.
    /// </summary>
    public bool StatusOnly
    {
        get
        {
            // Derived from Entrance alone; it cannot disagree with it.
            return Entrance == null;
        }
    }

    /// <summary>
    /// The address the load balancer that brought the connection was — a peer on one of the
    /// entrance's <c>proxies-from</c> networks that said so.
    /// </summary>
    public IPAddress ProxiedBy { get; set; }

    /// <summary>The address the load balancer said the call really was from.</summary>
    public IPEndPoint ProxiedCaller { get; set; }

    /// <summary>The name the caller asked for, off the wire, lowercased; for TLS connections.</summary>
    public string ServerName { get; set; }

    /// <summary>The protocols the caller offered to speak; for TLS connections.</summary>
    public IReadOnlyList<string> Protocols { get; set; }

    /// <summary>
    /// The gateway whose workloads serve a TLS connection: the version the SNI resolved to, or —
    /// when the name is used as more than one gateway's hostname (the same domain was claimed in
    /// two realms) and the caller named its gateway — that gateway. Set by <c>SniRejector</c>,
    /// which resolves it anyway to answer the connection; the version further down has the same
    /// answer. Nothing for the workload's own identity.
    /// </summary>
    public string GatewayUid { get; set; }

    /// <summary>
    /// The client certificate chain's intermediates, in the order the caller sent them: what
    /// <see cref="CertificateExtraction"/> will treat as authority for the leaf, and what a
    /// version's own trust list (the platform extract carries only the leaf's signer) is judged
    /// against as well. Null when the TLS stack gave us none.
    /// </summary>
    public X509Certificate2Collection ClientIntermediates { get; set; }
}
