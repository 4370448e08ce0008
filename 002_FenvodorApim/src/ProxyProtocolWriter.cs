using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Fenvodor.Apim;

/// <summary>
/// Writes the PROXY protocol version 2 TCP header.
/// </summary>
/// <remarks>
/// The header announces, per connection, the address the caller actually had, and it starts
/// with the same signature <see cref="ProxyProtocolReader"/> looks for.
/// </remarks>
public static class ProxyProtocolWriter
{
    private const byte Version2Proxy = 0x21;

    private const byte TcpOverIPv4 = 0x11;

    private const byte TcpOverIPv6 = 0x21;

    /// <summary>
    /// Renders the version 2 header announcing a caller known at one address, arriving at a
    /// listener known at another.
    /// </summary>
    /// <param name="source">What Ingress saw of the caller.</param>
    /// <param name="destination">The listener the caller arrived at.</param>
    public static byte[] Header(IPEndPoint source, IPEndPoint destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        var from = EntranceConnection.Normalized(source.Address);
        var to = EntranceConnection.Normalized(destination.Address);
        if (from.AddressFamily != to.AddressFamily)
        {
            // A header names one family of address for both ends, and a caller's address and
            // the listener's need not share one: a connection from an IPv4 interface to an
            // IPv6 listen.
            from = from.MapToIPv6();
            to = to.MapToIPv6();
        }

        var v4 = from.AddressFamily == AddressFamily.InterNetwork;
        var length = v4 ? 4 : 16;

        var signature = ProxyProtocolReader.Signature;
        // The 12-byte signature, then four bytes of version, family and length, then two addresses
        // and two ports: 28 bytes for IPv4, 52 for IPv6.
        var bytes = new byte[signature.Length + 4 + (2 * length) + 4];
        signature.CopyTo(bytes);

        // The high nibble is version 2 and the low nibble the PROXY command. The family byte pairs
        // the address family with stream (TCP) in the same way.
        bytes[12] = Version2Proxy;
        bytes[13] = v4 ? TcpOverIPv4 : TcpOverIPv6;
        // Big-endian, and it counts only what follows the 16 fixed bytes: 12 for IPv4, 36 for
        // IPv6.
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(14), (ushort)((2 * length) + 4));

        // Both addresses now share the family that set length, so each write fills its span
        // exactly.
        from.TryWriteBytes(bytes.AsSpan(16, length), out _);
        to.TryWriteBytes(bytes.AsSpan(16 + length, length), out _);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(16 + (2 * length)), (ushort)source.Port);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(18 + (2 * length)), (ushort)destination.Port);

        return bytes;
    }
}
