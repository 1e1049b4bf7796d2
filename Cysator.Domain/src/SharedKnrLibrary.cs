/*
 * Converts local KNR library positions into shared-library entries and back again. ToEntry builds
 * an entry whose content hash comes from the position's DedupKey. Deduplicate merges the input,
 * converts each merged position with ToEntry, and drops entries whose hash is already known.
 * ToPosition rebuilds a local position from a shared entry, giving it a fresh id and a single
 * source labelled with the library title. A blank basis code becomes BaseCodePlaceholder on export
 * and turns back into an empty string on import, so both directions depend on this one constant.
 */
namespace Cysator.Domain;

public sealed record SharedKnrLibraryInfo(
    string Id,
    string Title,
    string LegalOrigin,
    DateTimeOffset? PublishedAt,
    string? Notes);

public static class SharedKnrLibraryMapping
{
    /// <summary>
    /// ToPosition compares against this text exactly, so an entry whose real basis code equals this
    /// text also comes back with an empty code.
    /// </summary>
    public const string BaseCodePlaceholder = "(bez podstawy)";

    /// <summary>
    /// Only the DedupKey is hashed, not the whole entry, so two positions with equal dedup keys get
    /// equal hashes even if other fields differ; Deduplicate relies on this to skip positions that
    /// were already shared.
    /// </summary>
    public static string ContentHash(KnrLibraryPosition position)
    {
        ArgumentNullException.ThrowIfNull(position);
        return Sha256Hex(position.DedupKey);
    }

    /// <summary>
    /// The result is the lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters, so
    /// equal text always gives equal hashes.
    /// </summary>
    public static string Sha256Hex(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Both '/' and '\\' count as separators. For example, "a/b\\c.txt" gives "c.txt", a path with
    /// no separator comes back unchanged, and a path ending in a separator gives an empty string.
    /// </summary>
    public static string FileName(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var lastSeparator = path.LastIndexOfAny(new[] { '/', '\\' });
        return lastSeparator < 0 ? path : path[(lastSeparator + 1)..];
    }

    public static string Sha256Hex(ReadOnlySpan<byte> bytes)
        => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));

    public static SharedKnrEntry ToEntry(KnrLibraryPosition position, string legalOrigin)
    {
        ArgumentNullException.ThrowIfNull(position);
        ArgumentException.ThrowIfNullOrWhiteSpace(legalOrigin);
        // A blank description falls back to the basis code, which is not trimmed here and may
        // itself be blank.
        var summary = position.Description.Trim().Length == 0
            ? position.BasisCode
            : position.Description.Trim();
        // The resource note is always null on export.
        var payload = new SharedKnrPayload(
            SharedKnrPayload.SchemaVersionV1,
            position.CatalogKind,
            position.Catalog,
            position.TableColumn,
            position.Publisher,
            position.OccurrenceCount,
            position.Resources.Select(r => new SharedKnrResource(
                r.Type,
                r.Name,
                r.Unit,
                r.BaseNorm,
                r.BaseNormRaw,
                r.NormOrigin,
                r.HasMultiplier,
                null)).ToArray());
        // A blank unit becomes "j.m.". The notes text records legalOrigin, whether the position
        // was entered by hand, and the occurrence count, e.g. "pochodzenie: X; wpis ręczny;
        // wystąpienia: 3".
        return new SharedKnrEntry(
            position.BasisCode.Trim().Length == 0 ? BaseCodePlaceholder : position.BasisCode.Trim(),
            summary,
            position.Unit.Trim().Length == 0 ? "j.m." : position.Unit.Trim(),
            ContentHash(position),
            $"pochodzenie: {legalOrigin}; {(position.IsManual ? "wpis ręczny" : "własny plik .cysator")}; " +
            $"wystąpienia: {position.OccurrenceCount}",
            payload);
    }

    public static KnrLibraryPosition ToPosition(SharedKnrEntry entry, SharedKnrLibraryInfo library)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(library);
        // This reverses the placeholder substitution done in ToEntry.
        var basisCode = entry.BaseCode == BaseCodePlaceholder ? string.Empty : entry.BaseCode;
        var resources = entry.Payload.Resources.Select(ToLocalResource).ToArray();
        var source = new KnrLibrarySource(SourceLabel(library), entry.Payload.Publisher);
        // A new GUID is generated on every call, so importing the same entry twice yields two
        // positions with different ids. The dedup key is recomputed from the restored basis code,
        // description, unit and resources rather than taken from the entry's hash.
        return new KnrLibraryPosition(
            Guid.NewGuid().ToString("D"),
            basisCode,
            entry.Payload.CatalogKind,
            entry.Payload.Catalog,
            entry.Payload.TableColumn,
            entry.Payload.Publisher,
            entry.Description,
            entry.Unit,
            resources,
            new[] { source },
            1,
            false,
            KnrLibraryExtractor.DedupKey(basisCode, entry.Description, entry.Unit, resources));
    }

    public static string SourceLabel(SharedKnrLibraryInfo library)
    {
        ArgumentNullException.ThrowIfNull(library);
        return $"Wspólna biblioteka: {library.Title}";
    }

    private static KnrLibraryResource ToLocalResource(SharedKnrResource resource)
    {
        // When the note says the norm needs completing and the raw norm is blank, the text "do
        // uzupełnienia" is put in its place. The median price and provenance come from the note,
        // and a null note gives a null price.
        var baseNormRaw = (resource.Note?.NeedsCompletion ?? false) && string.IsNullOrWhiteSpace(resource.BaseNormRaw)
            ? "do uzupełnienia"
            : resource.BaseNormRaw;
        return new(resource.Type, resource.Name, resource.Unit, resource.BaseNorm, baseNormRaw,
            resource.NormOrigin, resource.HasMultiplier, resource.Note?.MedianPrice, null,
            KtNormCatalog.FormatProvenance(resource.Note));
    }

    /// <summary>
    /// The positions are first merged into an empty document, and only the merged positions are
    /// converted and hashed. Entries whose hash is in existingHashes are counted in
    /// SkippedDuplicates instead of being returned; matching follows that set's own comparer.
    /// legalOrigin is checked only inside ToEntry, so a blank origin with no merged positions
    /// returns an empty list and 0 instead of throwing.
    /// </summary>
    public static (IReadOnlyList<SharedKnrEntry> Entries, int SkippedDuplicates) Deduplicate(
        IEnumerable<KnrLibraryPosition> positions,
        string legalOrigin,
        IReadOnlySet<string> existingHashes)
    {
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(existingHashes);
        var merged = KnrLibraryMerger.Merge(KnrLibraryDocument.Empty, positions);
        var fresh = new List<SharedKnrEntry>();
        var skipped = 0;
        foreach (var position in merged.Positions)
        {
            var entry = ToEntry(position, legalOrigin);
            if (existingHashes.Contains(entry.ContentHash))
            {
                skipped++;
                continue;
            }

            fresh.Add(entry);
        }

        return (fresh, skipped);
    }
}
