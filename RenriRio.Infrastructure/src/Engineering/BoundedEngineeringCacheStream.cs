/*
 * Wraps a stream that is only read, counting the bytes each read returns and throwing an
 * IOException once the running total passes the limit. Every read override passes its result
 * through Count, and disposing the wrapper disposes the inner stream.
 */
namespace RenriRio.Infrastructure.Engineering;

/// <summary>
/// Read-only view of a decompressing stream that fails with an IOException once more than
/// <c>limit</c> bytes come out of it, so a small cache file cannot inflate without bound.
/// </summary>
internal sealed class BoundedEngineeringCacheStream(Stream inner, long limit) : Stream
{
    /// <summary>
    /// Running total of bytes returned so far; Position reports it.
    /// </summary>
    private long read;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => read; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
        Count(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Forwards to the Memory overload, so these bytes are counted there exactly once.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    private int Count(int bytes)
    {
        read += bytes;
        // Reaching the limit exactly is allowed. With a limit of 100, reads of 60 and then 41
        // bytes make 101, and the second read throws even though its bytes are already in the
        // caller's buffer.
        if (read > limit) throw new IOException("The engineering cache entry exceeds its size limit.");
        return bytes;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override ValueTask DisposeAsync() => inner.DisposeAsync();
    protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
}
