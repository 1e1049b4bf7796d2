using Cysator.Domain;

namespace Cysator.Persistence;

/// <summary>
/// Logical on-disk `document.json` root: storage schema version, metadata,
/// the immutable `source.cysator` bytes, and the mutable `WorkingEstimate`.
///
/// The root stays storage-aware (knows what to serialize). `WorkingEstimate` stays pure domain.
/// Bitwise round-trip is guaranteed by writing the source bytes unchanged to the `source.cysator`
/// file next to `document.json` and decoding them to UTF-16 *only in memory* — never written back
/// to disk by reformatting.
/// </summary>
public sealed class DocumentEnvelope
{
    /// <summary>Storage schema version recorded in `document.json`.</summary>
    public const int SchemaVersionV1 = 1;

    public DocumentEnvelope(
        Guid documentId,
        DateTimeOffset createdUtc,
        DateTimeOffset modifiedUtc,
        string encodingName,
        string sourceFileName,
        SourceCysatorDescriptor sourceCysator,
        ReadOnlyMemory<byte> sourceCysatorBytes,
        WorkingEstimate working)
    {
        // Guid.Empty is rejected because the id names the document's directory and lock file in
        // the store layout.
        if (documentId == Guid.Empty)
        {
            throw new ArgumentException("documentId cannot be empty.", nameof(documentId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(encodingName);
        ArgumentNullException.ThrowIfNull(sourceCysator);
        ArgumentNullException.ThrowIfNull(working);

        DocumentId = documentId;
        // Timestamps are normalized to UTC so stored and compared values do not depend on the
        // caller's offset.
        CreatedUtc = createdUtc.ToUniversalTime();
        ModifiedUtc = modifiedUtc.ToUniversalTime();
        EncodingName = encodingName;
        // Not null-checked, unlike encodingName, so a null name is carried through as-is.
        SourceFileName = sourceFileName; // kept verbatim, may be null
        SourceCysator = sourceCysator;
        // Stored without copying; the caller must not mutate the underlying buffer, or the bitwise
        // round trip breaks.
        SourceCysatorBytes = sourceCysatorBytes;
        Working = working;
    }

    /// <summary>Stable application-level document identity.</summary>
    public Guid DocumentId { get; }

    /// <summary>UI title, taken from the working estimate.</summary>
    public string Title => Working.Title;

    public DateTimeOffset CreatedUtc { get; }

    public DateTimeOffset ModifiedUtc { get; }

    /// <summary>UTF-16 LE (no BOM).</summary>
    public string EncodingName { get; }

    /// <summary>Original opened file name (may be null).</summary>
    public string? SourceFileName { get; }

    public SourceCysatorDescriptor SourceCysator { get; }

    /// <summary>Bitwise original `.cysator` bytes carried through the persistence round trip unchanged.</summary>
    public ReadOnlyMemory<byte> SourceCysatorBytes { get; }

    public WorkingEstimate Working { get; }
}
