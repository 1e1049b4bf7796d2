/*
 * Immutable, versioned list of library positions; the constructor rejects versions below 1, and
 * Empty is a shared starting document.
 */
namespace Cysator.Domain;

public sealed class KnrLibraryDocument
{
    public const int SchemaVersionV1 = 1;

    public KnrLibraryDocument(int schemaVersion, IReadOnlyList<KnrLibraryPosition> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);

        if (schemaVersion < SchemaVersionV1)
        {
            throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        }

        SchemaVersion = schemaVersion;
        // Copied with ToArray, so later changes to the caller's list don't show here.
        Positions = positions.ToArray();
    }

    public int SchemaVersion { get; }

    public IReadOnlyList<KnrLibraryPosition> Positions { get; }

    public static KnrLibraryDocument Empty { get; } =
        new(SchemaVersionV1, Array.Empty<KnrLibraryPosition>());
}
