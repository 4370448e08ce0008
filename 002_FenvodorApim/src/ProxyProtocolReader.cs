using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipelines;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Connections;

namespace Fenvodor.Apim;

public enum ProxyHeaderStatus
{
    Read,
    NeedMore,
    Invalid
}

public static class ProxyProtocolReader
{
    /// <summary>
    /// The longest header accepted. Anything running past it is treated as not a header.
    /// </summary>
    public const int MaxHeaderBytes = 1024;

    // signature (12) + version & command + family & protocol + length (2)
    private const int FixedBytes = 16;
    private const byte Version2 = 0x20;
    private const byte LocalCommand = 0x00;
    private const byte ProxyCommand = 0x01;
    private const byte TcpOverIPv4 = 0x11;
    private const byte TcpOverIPv6 = 0x21;
    private const byte Unspecified = 0x00;

    /// <summary>
    /// The twelve bytes that every version 2 header begins with.
    /// </summary>
    internal static ReadOnlySpan<byte> Signature =>
        [0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A];

    /// <summary>
    /// Reads a version 2 PROXY protocol header from the start of the buffer: NeedMore while
    /// the buffer is too short to tell, Invalid when it is not such a header.
    /// </summary>
    public static ProxyHeaderStatus TryRead(ReadOnlySequence<byte> buffer, out ProxyHeader? header)
    {
        header = null;

        Span<byte> first = stackalloc byte[FixedBytes];
        var taken = (int)Math.Min(buffer.Length, FixedBytes);
        buffer.Slice(0, taken).CopyTo(first);

        // Only the bytes that have arrived are compared. A short prefix of the signature asks for
        // more, and one wrong byte means HTTP.
        if (first[..Math.Min(taken, Signature.Length)].SequenceEqual(Signature[..Math.Min(taken, Signature.Length)]) == false)
        {
            // Not a header at all: whatever was read is HTTP.
            return ProxyHeaderStatus.Invalid;
        }

        if (taken < FixedBytes)
        {
            return ProxyHeaderStatus.NeedMore;
        }

        var versionAndCommand = first[12];
        var familyAndProtocol = first[13];
        var length = BinaryPrimitives.ReadUInt16BigEndian(first[14..]);

        // The declared length is checked before waiting for it. At most 1008 bytes may follow the
        // fixed 16, so a huge length is refused instead of buffered.
        if ((versionAndCommand & 0xF0) != Version2 || (versionAndCommand & 0x0F) is not (LocalCommand or ProxyCommand)
            || FixedBytes + length > MaxHeaderBytes)
        {
            return ProxyHeaderStatus.Invalid;
        }

        if (buffer.Length < FixedBytes + length)
        {
            return ProxyHeaderStatus.NeedMore;
        }

        // LOCAL, or an unspecified family, carries no addresses, but the whole declared length is
        // still skipped.
        if ((versionAndCommand & 0x0F) == LocalCommand || familyAndProtocol == Unspecified)
        {
            // The proxy's own health checks, sent with nothing to say: nothing to record, and
            // the connection's own address the one that is used.
            header = new ProxyHeader(null, null, FixedBytes + length);

            return ProxyHeaderStatus.Read;
        }

        // Only TCP over IPv4 or IPv6 is read. Anything else is refused.
        var addressLength = familyAndProtocol switch
        {
            TcpOverIPv4 => 4,
            TcpOverIPv6 => 16,
            _ => 0
        };

        // The block must hold two addresses and two ports: 12 bytes for IPv4, 36 for IPv6. Any
        // bytes beyond are skipped unread.
        if (addressLength == 0 || length < 2 * addressLength + 4)
        {
            return ProxyHeaderStatus.Invalid;
        }

        var body = buffer.Slice(FixedBytes, 2 * addressLength + 4).ToArray();
        var source = new IPAddress(body.AsSpan(0, addressLength));
        var destination = new IPAddress(body.AsSpan(addressLength, addressLength));
        var sourcePort = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(2 * addressLength));
        var destinationPort = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(2 * addressLength + 2));

        header = new ProxyHeader(new IPEndPoint(source, sourcePort), new IPEndPoint(destination, destinationPort), FixedBytes + length);

        return ProxyHeaderStatus.Read;
    }

    /// <summary>
    /// A header that cannot be read is nothing: the connection's own address is kept and
    /// whatever was read is parsed as HTTP the way it was before.
    /// </summary>
    public static async Task<ProxyHeader?> ReadAsync(PipeReader input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);

        while (true)
        {
            var result = await input.ReadAsync(cancellationToken);
            var buffer = result.Buffer;

            switch (TryRead(buffer, out var header))
            {
                case ProxyHeaderStatus.Read:
                    // Only the header is consumed. The HTTP after it stays in the pipe.
                    input.AdvanceTo(buffer.GetPosition(header!.Length));

                    return header;
                case ProxyHeaderStatus.NeedMore:
                    break;
                default:
                    // Nothing is consumed, so the HTTP parser reads every byte from the start.
                    input.AdvanceTo(buffer.Start);

                    return null;
            }

            if (result.IsCompleted)
            {
                // Too little to tell: nothing was there behind the frontend's own address.
                input.AdvanceTo(buffer.Start, buffer.End);

                return null;
            }

            // Everything is examined and nothing consumed, so the next read waits for more bytes
            // instead of returning the same ones.
            input.AdvanceTo(buffer.Start, buffer.End);
        }
    }
}
