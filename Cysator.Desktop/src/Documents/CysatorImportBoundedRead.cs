/*
 * Reads a CYSATOR source stream fully into a byte array and refuses anything larger than a size
 * limit, so oversized input is rejected before any parsing. TryRead and TryReadAsync take the same
 * steps. ResolveLimit validates the chunk size and picks the limit, a seekable stream is rejected
 * up front from its remaining length, and otherwise chunks are copied into a MemoryStream while a
 * running total is checked after each read. An over-limit read ends in SizeLimitFailure, and both
 * success and failure come back in the Result struct rather than as an exception.
 */
namespace Cysator.Desktop.Documents;

/// <summary>Desktop CYSATOR source read boundary: bounded before binary model layer.</summary>
public static class CysatorImportBoundedRead
{
    public const int DefaultChunkBytes = 64 * 1024;
    public static int MaxSourceCysatorBytes => 64 * 1024 * 1024;

    public static Result TryRead(
        Stream stream,
        int? maxBytes = null,
        int chunkBytes = DefaultChunkBytes)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var limit = ResolveLimit(maxBytes, chunkBytes);
        // Only the bytes from the current position onward count. For example, Length 100 at
        // Position 40 with a limit of 50 gives 60 > 50, which fails without reading anything.
        if (stream.CanSeek && stream.Length - stream.Position > limit)
            return SizeLimitFailure(stream.Length - stream.Position, limit);

        using var memory = new MemoryStream();
        var buffer = new byte[chunkBytes];
        var total = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            // The check is strict, so a stream of exactly limit bytes succeeds: with the default
            // limit, 67,108,864 bytes pass and one more fails. A failure here can come after part
            // of the stream has been consumed, and the bytes collected so far are dropped.
            if (total > limit)
                return SizeLimitFailure(total, limit);
            memory.Write(buffer, 0, read);
        }

        return Result.Ok(memory.ToArray());
    }

    public static async Task<Result> TryReadAsync(
        Stream stream,
        int? maxBytes = null,
        int chunkBytes = DefaultChunkBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var limit = ResolveLimit(maxBytes, chunkBytes);
        if (stream.CanSeek && stream.Length - stream.Position > limit)
            return SizeLimitFailure(stream.Length - stream.Position, limit);

        using var memory = new MemoryStream();
        var buffer = new byte[chunkBytes];
        var total = 0;
        int read;
        // Same loop as TryRead, except the cancellation token is passed to every read.
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > limit)
                return SizeLimitFailure(total, limit);
            memory.Write(buffer, 0, read);
        }

        return Result.Ok(memory.ToArray());
    }

    static int ResolveLimit(int? maxBytes, int chunkBytes)
    {
        // A bad chunk size or a negative limit throws instead of returning a failed Result.
        if (chunkBytes < 1)
            throw new ArgumentOutOfRangeException(nameof(chunkBytes), chunkBytes, "Chunk size must be at least 1.");

        // A null maxBytes falls back to MaxSourceCysatorBytes, and a limit of 0 accepts only an
        // empty stream.
        var limit = maxBytes ?? MaxSourceCysatorBytes;
        if (limit < 0)
            throw new ArgumentOutOfRangeException(nameof(maxBytes), limit, "Size limit cannot be negative.");
        return limit;
    }

    static Result SizeLimitFailure(long observed, int limit) =>
        Result.Failed(
            "CYSATOR_DOC_SIZE_LIMIT",
            $"Plik CYSATOR przekracza limit {limit} bajtów (odczyt zatrzymany przy {observed} B). [CYSATOR_DOC_SIZE_LIMIT]");

    /// <summary>
    /// Check Succeeded before reading the other members. Ok carries the bytes with a null code and
    /// reason, and Failed carries an empty array plus a code and a message.
    /// </summary>
    public readonly struct Result
    {
        public bool Succeeded { get; private init; }
        public byte[] Bytes { get; private init; }
        public string? FailureCode { get; private init; }
        public string? FailureReason { get; private init; }

        public static Result Ok(byte[] bytes)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            return new Result { Succeeded = true, Bytes = bytes };
        }

        public static Result Failed(string code, string reason) =>
            new()
            {
                Succeeded = false,
                Bytes = Array.Empty<byte>(),
                FailureCode = code,
                FailureReason = reason,
            };
    }
}
