using System.Net.Sockets;

namespace Fenvodor.Apim;

/// <summary>
/// What the proxy listed in the PROXY protocol header it wrote on a connection: the source
/// it saw, the destination it saw, and how long the header was.
/// </summary>
/// <param name="Source">The address and port the proxy saw the caller at.</param>
/// <param name="Destination">The address and port the proxy accepted the caller at.</param>
/// <param name="Length">The number of bytes the header occupied at the front of the connection.</param>
public sealed record ProxyHeader(System.Net.IPEndPoint? Source, System.Net.IPEndPoint? Destination, int Length);
