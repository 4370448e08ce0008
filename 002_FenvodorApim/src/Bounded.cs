namespace Fenvodor.Apim;

/// <summary>
/// A write-only stream that keeps what is written in memory, up to one byte past its limit, and
/// drops the rest, so a reply that would not fit is told apart without being held whole.
/// </summary>
public sealed class Bounded(long limit) : Stream
{
    private readonly MemoryStream _kept = new();
    private long _written;

    /// <inheritdoc />
    public override bool CanRead => false;

    /// <inheritdoc />
    public override bool CanSeek => false;

    /// <inheritdoc />
    public override bool CanWrite => true;

    /// <summary>Every byte written, those dropped past the limit included.</summary>
    public override long Length => _written;

    /// <inheritdoc />
    public override long Position
    {
        get => _written;
        set => throw new NotSupportedException();
    }

    /// <summary>The bytes kept: all that was written, unless that ran past the limit.</summary>
    public byte[] ToArray() => _kept.ToArray();

    /// <inheritdoc />
    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    /// <inheritdoc />
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        // One byte past the limit is kept, so a reply of limit + 1 bytes or more reads as too large.
        var room = (int)Math.Clamp(limit + 1 - _kept.Length, 0, buffer.Length);
        _kept.Write(buffer[..room]);
        _written += buffer.Length;
    }

    /// <inheritdoc />
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        Write(buffer.Span);

        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        Write(buffer.AsSpan(offset, count));

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override void Flush()
    {
    }

    /// <inheritdoc />
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <inheritdoc />
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    /// <inheritdoc />
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    /// <inheritdoc />
    public override void SetLength(long value) => throw new NotSupportedException();
}
