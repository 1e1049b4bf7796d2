/*
 * Produces new library documents from old ones: Merge folds incoming positions into existing ones
 * by DedupKey, RemoveById and ReplaceById edit by Id, and Search and CatalogKinds read a document.
 * Each edit returns a schema-version-1 document, and lookups compare text folded by KnrSearchText.
 */
namespace Cysator.Domain;

public static class KnrLibraryMerger
{
    public static KnrLibraryDocument Merge(
        KnrLibraryDocument existing,
        IEnumerable<KnrLibraryPosition> incoming)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(incoming);

        // Throws if the existing document already holds two positions with the same DedupKey; the
        // compare is ordinal, so keys differing only by case stay separate.
        var merged = existing.Positions.ToDictionary(
            p => p.DedupKey,
            StringComparer.Ordinal);

        foreach (var candidate in incoming)
        {
            if (merged.TryGetValue(candidate.DedupKey, out var current))
            {
                // On a key match the existing entry keeps its Id and fields, its count is summed
                // (2 + 3 gives 5) and its sources are unioned. Repeats within one incoming batch
                // also collapse, because each lands in the dictionary before the next is checked.
                merged[candidate.DedupKey] = current.WithOccurrence(
                    current.OccurrenceCount + candidate.OccurrenceCount,
                    MergeSources(current.Sources, candidate.Sources));
            }
            else
            {
                merged[candidate.DedupKey] = candidate;
            }
        }

        // Sorted by BasisCode, then Description, ignoring case, so output order doesn't depend on
        // dictionary order.
        var ordered = merged.Values
            .OrderBy(p => p.BasisCode, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Description, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new KnrLibraryDocument(KnrLibraryDocument.SchemaVersionV1, ordered);
    }

    public static KnrLibraryDocument RemoveById(KnrLibraryDocument existing, string id)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        // Ordinal Id compare; every match is dropped, and an unknown id yields a new document with
        // the same positions.
        var remaining = existing.Positions.Where(p => p.Id != id).ToArray();
        return new KnrLibraryDocument(KnrLibraryDocument.SchemaVersionV1, remaining);
    }

    public static KnrLibraryDocument ReplaceById(
        KnrLibraryDocument existing,
        KnrLibraryPosition replacement)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(replacement);

        // If the replacement's DedupKey equals another remaining position's key, Merge folds it
        // into that one, which keeps its own Id and gets the counts summed, so the replacement's
        // Id may disappear.
        var document = RemoveById(existing, replacement.Id);
        return Merge(document, [replacement]);
    }

    public static IReadOnlyList<KnrLibraryPosition> Search(
        KnrLibraryDocument document,
        string query,
        string catalogKind)
    {
        ArgumentNullException.ThrowIfNull(document);

        // A null or blank kind folds to empty, which turns the kind filter off.
        var kindFilter = KnrSearchText.Fold(catalogKind);
        return document.Positions
            .Where(p => kindFilter.Length == 0 || KnrSearchText.Fold(p.CatalogKind) == kindFilter)
            .Where(p => MatchesQuery(p, query))
            .ToArray();
    }

    public static IReadOnlyList<string> CatalogKinds(KnrLibraryDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        return document.Positions
            .Select(p => p.CatalogKind)
            .Where(k => k.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool MatchesQuery(KnrLibraryPosition position, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        if (KnrSearchText.ContainsFolded(position.BasisCode, query) ||
            KnrSearchText.ContainsFolded(position.Description, query) ||
            KnrSearchText.ContainsFolded(position.Catalog, query) ||
            KnrSearchText.ContainsFolded(position.TableColumn, query))
        {
            return true;
        }

        foreach (var resource in position.Resources)
        {
            if (KnrSearchText.ContainsFolded(resource.Name, query))
            {
                return true;
            }
        }

        return false;
    }

    private static IReadOnlyList<KnrLibrarySource> MergeSources(
        IReadOnlyList<KnrLibrarySource> left,
        IReadOnlyList<KnrLibrarySource> right)
    {
        var sources = new List<KnrLibrarySource>(left);
        foreach (var source in right)
        {
            // A source counts as present when file names match ignoring case and publishers match
            // exactly, two nulls included; checking the growing list also removes repeats within
            // right.
            var duplicate = sources.Any(s =>
                string.Equals(s.FileName, source.FileName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.Publisher, source.Publisher, StringComparison.Ordinal));
            if (!duplicate)
            {
                sources.Add(source);
            }
        }

        return sources;
    }
}
