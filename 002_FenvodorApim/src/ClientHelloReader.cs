using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipelines;

namespace Fenvodor.Apim;

/// <summary>
/// Reads the first TLS handshake record off the wire, to learn what the caller asked for —
/// <see cref="SniRejector"/> does this on the isolated side, because a 421 has to go out over that
/// connection rather than be reset before the handshake.
/// </summary>
public static class ClientHelloReader
{
    /// <summary>
    /// The most ClientHello this reads. A record's length field is a promise from a peer that has
    /// not been heard from as a client yet; unbounded, it is a way to make a socket's worth of
    /// memory wait. No real hello — session tickets and key_share included — approaches this.
    /// </summary>
    public const int MaxBytes = 16 * 1024;
    private const byte HandshakeRecord = 22;
    private const byte ClientHelloMessage = 1;
    private const int RecordHeaderBytes = 5;
    private const ushort ServerNameExtension = 0;
    private const ushort ApplicationProtocolExtension = 16;
    private const byte HostName = 0;

    public static ClientHelloStatus TryRead(ReadOnlySequence<byte> buffer, out ClientHello hello)
    {
        hello = null;
        if (buffer.IsEmpty)
        {
            return ClientHelloStatus.NeedMore;
        }

        // a plaintext protocol (HTTP) opens with a request line, never with record type 22, and
        // that is known from the first byte — a browser or a scanner on an isolated entrance
        // should not wait out the timeout before being told
        if (buffer.FirstSpan[0] != HandshakeRecord)
        {
            return ClientHelloStatus.NotTls;
        }

        // only the first MaxBytes are looked at, so one caller cannot grow this forever
        var reassembled = buffer.Slice(0, Math.Min(buffer.Length, MaxBytes)).ToArray();

        // a hello larger than one record is several, back to back, with only the first
        // carrying its type and length; their bodies are stitched together
        var payload = new List<byte>();
        // Records are walked from the start on every call; PeekAsync calls this again each time
        // more bytes arrive.
        var offset = 0;
        int? total = null;
        while (true)
        {
            var data = reassembled.AsSpan(offset);
            if (data.Length < RecordHeaderBytes)
            {
                // While fewer than MaxBytes have arrived, a partial record means wait. Once
                // MaxBytes are buffered and the record is still short, waiting cannot finish it.
                return buffer.Length < MaxBytes ? ClientHelloStatus.NeedMore : ClientHelloStatus.NotTls;
            }

            var recordLength = BinaryPrimitives.ReadUInt16BigEndian(data[3..]);
            // Every TLS record header's first version byte is 3. An empty record is refused as
            // well.
            if (data[0] != HandshakeRecord || data[1] != 3 || recordLength == 0)
            {
                return ClientHelloStatus.NotTls;
            }

            if (data.Length < RecordHeaderBytes + recordLength)
            {
                return buffer.Length < MaxBytes ? ClientHelloStatus.NeedMore : ClientHelloStatus.NotTls;
            }

            payload.AddRange(data.Slice(RecordHeaderBytes, recordLength));
            offset += RecordHeaderBytes + recordLength;

            // Example: hello header bytes 01 00 01 FC give a body of 0x0001FC = 508, so total is
            // 512.
            if (total is null && payload.Count >= 4)
            {
                // the first handshake message: type 1 (ClientHello) and a 24-bit length, since only
                // the first record carries them
                if (payload[0] != ClientHelloMessage)
                {
                    return ClientHelloStatus.NotTls;
                }

                // A declared length past MaxBytes is refused here, at once, rather than waiting
                // for bytes that would never be read.
                total = 4 + ((payload[1] << 16) | (payload[2] << 8) | payload[3]);
                if (total > MaxBytes)
                {
                    return ClientHelloStatus.NotTls;
                }
            }

            // The last record may run past the hello, so payload can hold more than total bytes;
            // only total are parsed.
            if (total is { } wanted && payload.Count >= wanted)
            {
                break;
            }
        }

        // The 4-byte handshake header is dropped; Parse starts at legacy_version.
        hello = Parse(payload.GetRange(4, total.Value - 4).ToArray());
        return hello is null ? ClientHelloStatus.NotTls : ClientHelloStatus.Read;
    }

    /// <summary>Reads a hello off a pipe without consuming it.</summary>
    public static async Task<ClientHello> PeekAsync(PipeReader input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);

        ReadOnlySequence<byte> buffer;
        while (true)
        {
            var result = await input.ReadAsync(cancellationToken);
            buffer = result.Buffer;
            var status = TryRead(buffer, out var hello);
            if (status == ClientHelloStatus.Read)
            {
                // Consuming nothing leaves every byte for the TLS handshake that reads after this.
                input.AdvanceTo(buffer.Start);
                return hello;
            }

            if (status != ClientHelloStatus.NeedMore)
            {
                break;
            }

            if (result.IsCompleted)
            {
                break;
            }

            // Marking everything examined makes the next ReadAsync wait for new bytes instead of
            // returning the same buffer at once.
            input.AdvanceTo(buffer.Start, buffer.End);
        }

        // A failed read consumes and examines nothing either, so a caller that passes the bytes on
        // reads them at once.
        input.AdvanceTo(buffer.Start);
        return null;
    }

    /// <summary>
    /// Every read is bounds-checked and returns false rather than throwing. A failed read may leave
    /// the position partway, so callers give up on a cursor after any false.
    /// </summary>
    private sealed class SpanCursor(byte[] bytes)
    {
        private readonly byte[] data = bytes;
        private int _position;

        public int Remaining => data.Length - _position;

        public bool Skip(int count)
        {
            if (Remaining < count)
            {
                return false;
            }

            _position += count;
            return true;
        }

        public bool SkipVector(int lengthBytes)
        {
            return TryReadVector(lengthBytes, out _);
        }

        public bool TryReadByte(out byte value)
        {
            value = 0;
            if (Remaining < 1)
            {
                return false;
            }

            value = data[_position++];
            return true;
        }

        public bool TryReadUInt16(out ushort value)
        {
            value = 0;
            if (Remaining < 2)
            {
                return false;
            }

            value = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(_position));
            _position += 2;
            return true;
        }

        public bool TryReadVector(int lengthBytes, out byte[] value)
        {
            value = [];
            int length;
            // Only 1- and 2-byte length prefixes occur here; any other width fails.
            if (lengthBytes == 1 && TryReadByte(out var one))
            {
                length = one;
            }
            else if (lengthBytes == 2 && TryReadUInt16(out var two))
            {
                length = two;
            }
            else
            {
                return false;
            }

            if (Remaining < length)
            {
                return false;
            }

            value = data.AsSpan(_position, length).ToArray();
            _position += length;
            return true;
        }
    }

    private static ClientHello Parse(byte[] body)
    {
        var cursor = new SpanCursor(body);

        // legacy_version(2) random(32), then session_id, cipher_suites and compression_methods —
        // all vectors the server skips — then the extensions
        if (!cursor.Skip(2 + 32) || !cursor.SkipVector(1) || !cursor.SkipVector(2) || !cursor.SkipVector(1))
        {
            return null;
        }

        string serverName = null;
        var protocols = new List<string>();

        // A hello that ends after compression_methods has no extensions. That is well-formed and
        // gives no name and no protocols.
        if (cursor.Remaining == 0)
        {
            return new ClientHello(null, []);
        }

        if (!cursor.TryReadVector(2, out var extensions))
        {
            return null;
        }

        var reader = new SpanCursor(extensions);
        while (reader.Remaining > 0)
        {
            if (!reader.TryReadUInt16(out var type) || !reader.TryReadVector(2, out var data))
            {
                return null;
            }

            var extension = new SpanCursor(data);
            // An extension whose inner list does not read, such as an empty server_name, is
            // skipped rather than failing the hello.
            if (type == ServerNameExtension && extension.TryReadVector(2, out var list))
            {
                // server_name_list: (type:1, name length:2, name) repeated; only host_name is defined
                var names = new SpanCursor(list);
                while (names.Remaining > 0)
                {
                    if (!names.TryReadByte(out var nameType) || !names.TryReadVector(2, out var name))
                    {
                        return null;
                    }

                    // The first host_name wins; later entries are still read so a malformed list
                    // still fails.
                    if (nameType == HostName && serverName == null)
                    {
                        // RFC 6066 makes the name ASCII; DNS names are case-insensitive
                        serverName = System.Text.Encoding.ASCII.GetString(name).ToLowerInvariant();
                    }
                }
            }
            else if (type == ApplicationProtocolExtension && extension.TryReadVector(2, out var protocolsList))
            {
                // protocol_name_list: each a length-prefixed name
                var names = new SpanCursor(protocolsList);
                while (names.Remaining > 0)
                {
                    if (!names.TryReadVector(1, out var name))
                    {
                        return null;
                    }

                    // Non-ASCII bytes decode as '?', so such a name never matches a real protocol.
                    protocols.Add(System.Text.Encoding.ASCII.GetString(name));
                }
            }
        }

        return new ClientHello(serverName, [.. protocols]);
    }
}
