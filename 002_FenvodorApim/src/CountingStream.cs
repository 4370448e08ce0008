/*
 * Wraps an output stream so every byte written through it is forwarded to the inner stream and
 * tallied in Written; reading, seeking and length are refused, matching CanRead and CanSeek being
 * false.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Microsoft.AspNetCore.Http;

namespace Fenvodor.Apim;

/// <summary>
/// A write-only stream that passes what is written on to an inner stream and counts the bytes.
/// </summary>
public sealed class CountingStream : System.IO.Stream
{
    public CountingStream(System.IO.Stream inner)
    {
        Inner = inner;
    }

    public System.IO.Stream Inner { get; }

    /// <summary>
    /// Grows only after the inner write returns, so a write that throws is not counted.
    /// </summary>
    public long Written { get; private set; }

    public override bool CanRead
    {
        get
        {
            return false;
        }
    }

    public override bool CanSeek
    {
        get
        {
            return false;
        }
    }

    public override bool CanWrite
    {
        get
        {
            return true;
        }
    }

    public override long Length
    {
        get
        {
            throw new NotSupportedException();
        }
    }

    public override long Position
    {
        get
        {
            throw new NotSupportedException();
        }

        set
        {
            throw new NotSupportedException();
        }
    }

    public override void Flush()
    {
        // Flushes pass straight through; the wrapper holds no buffer of its own.
        Inner.Flush();
    }

    public override Task FlushAsync(CancellationToken cancellationToken)
    {
        return Inner.FlushAsync(cancellationToken);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    public override long Seek(long offset, System.IO.SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        Inner.Write(buffer, offset, count);
        // Counts the requested count, not the whole buffer's length, since only that slice was
        // passed on.
        Written += count;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await Inner.WriteAsync(buffer, cancellationToken);
        Written += buffer.Length;
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        // Routed through the memory overload so the async array path is counted exactly once.
        return WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }
}
