/*
 * Turns the positions of an estimate into library positions. Extract builds the preceding-section
 * multiplier map once, walks element positions and then orphan positions, and hands each one to
 * TryExtract. TryExtract skips positions with neither a description nor a basis code. It keeps
 * only R/M/S resource inputs that have names, resolving each base norm from the position's KRN and
 * the multiplier for its section and type. DedupKey produces an order-independent folded key, so
 * extracted and manual positions can be compared. Every new position gets a fresh GUID and a count
 * of 1, with the final flag set false when extracted and true when entered by hand.
 */
using System.Globalization;

namespace Cysator.Domain;

public static class KnrLibraryExtractor
{
    public static IReadOnlyList<KnrLibraryPosition> Extract(CysatorReadonlyEstimate estimate, string fileName, DateTimeOffset observedAt)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // Built from the whole estimate before the walk, and looked up later by each position's
        // section index.
        var multipliers = KnrPrecedingMultipliers.Map(estimate);
        var positions = new List<KnrLibraryPosition>();

        foreach (var position in WalkPositions(estimate))
        {
            var extracted = TryExtract(position, multipliers, fileName, observedAt);
            if (extracted is not null)
            {
                positions.Add(extracted);
            }
        }
        return positions;
    }
    /// <summary>
    /// Catalog, tableColumn and publisher are not checked for null. The single source is the fixed
    /// label "ręczne" paired with the given publisher.
    /// </summary>
    public static KnrLibraryPosition CreateManual(string basisCode, string catalogKind, string catalog, string tableColumn, string publisher, string description, string unit, IReadOnlyList<KnrLibraryResource> resources)
    {
        ArgumentNullException.ThrowIfNull(basisCode);
        ArgumentNullException.ThrowIfNull(catalogKind);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(resources);
        // Copies the resources into an array, so later changes to the caller's list do not reach
        // the position or its key.
        var values = resources.ToArray();
        var key = DedupKey(basisCode, description, unit, values);
        return new KnrLibraryPosition(
            Guid.NewGuid().ToString("D"),
            basisCode,
            catalogKind,
            catalog,
            tableColumn,
            publisher,
            description,
            unit,
            values,
            [new KnrLibrarySource("ręczne", publisher)],
            1,
            true,
            key);
    }
    /// <summary>
    /// This is an iterator, so the null check runs on the first MoveNext rather than at the call.
    /// Element positions come in element order, followed by orphan positions.
    /// </summary>
    public static IEnumerable<CysatorReadonlyPosition> WalkPositions(CysatorReadonlyEstimate estimate)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        foreach (var element in estimate.Elements)
        {
            foreach (var position in element.Positions)
            {
                yield return position;
            }
        }
        foreach (var position in estimate.OrphanPositions)
        {
            yield return position;
        }
    }
    public static string DedupKey(string basisCode, string description, string unit, IReadOnlyList<KnrLibraryResource> resources)
    {
        ArgumentNullException.ThrowIfNull(basisCode);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(resources);
        // The basis code, description and unit are folded and joined by newlines. Each resource
        // then adds a line of type|name|unit|norm.
        var key = KnrSearchText.Fold(basisCode) + "\n" + KnrSearchText.Fold(description) + "\n" + KnrSearchText.Fold(unit);
        // Resources are sorted ordinally by type and then by name, so the input order does not
        // change the key. The norm is written with the invariant culture, as in 1.5, and a null
        // norm leaves the last field empty.
        foreach (var resource in resources.OrderBy(r => r.Type, StringComparer.Ordinal).ThenBy(r => r.Name, StringComparer.Ordinal))
        {
            key += "\n" + KnrSearchText.Fold(resource.Type) + "|" + KnrSearchText.Fold(resource.Name)
                + "|" + KnrSearchText.Fold(resource.Unit) + "|" + resource.BaseNorm?.ToString(CultureInfo.InvariantCulture);
        }
        return key;
    }
    private static KnrLibraryPosition? TryExtract(
        CysatorReadonlyPosition position,
        IReadOnlyDictionary<int, (decimal, decimal, decimal)> multipliers,
        string fileName,
        DateTimeOffset observedAt)
    {
        var description = CysatorDisplayText.ForName(position.Name);
        var (basisCode, catalogKind, table, column) = FormatBasis(position.CatalogBasis);
        if (description.Length == 0 && basisCode.Length == 0)
        {
            return null;
        }
        var resources = new List<KnrLibraryResource>();
        foreach (var input in position.ResourceInputs)
        {
            // Auxiliary percent inputs are left out of the library resources entirely.
            if (CysatorStoredPreviewRules.TryAuxiliaryPercent(input, out _, out _))
            {
                continue;
            }
            // An empty string from RmsType means the type is not R, M or S, so the input is
            // dropped.
            var type = CysatorStoredPreviewRules.RmsType(input.ResolvedType);
            if (type.Length == 0)
            {
                continue;
            }
            var name = CysatorDisplayText.ForName(input.ResolvedName);
            if (name.Length == 0)
            {
                continue;
            }
            var multiplier = KnrPrecedingMultipliers.ForType(multipliers, position.SectionIndex, type);
            var (baseNorm, raw, origin, hasMultiplier) = KnrBaseNorm.Resolve(input, position.Krn, multiplier);
            // The observed time and file name are stored only alongside a parsed price, so a
            // resource without a price has no price provenance.
            var price = input.ResolvedPrice is { Status: CysatorStoredParseStatus.Parsed, Value: { } priceValue }
                ? (decimal?)priceValue
                : null;
            resources.Add(new(
                type,
                name,
                CysatorDisplayText.ForName(input.ResolvedUnit),
                baseNorm,
                raw,
                origin,
                hasMultiplier,
                price,
                price is null ? null : observedAt,
                price is null ? null : fileName));
        }
        var publisher = Publisher(position.CatalogBasis);
        var sources = new[] { new KnrLibrarySource(fileName, publisher) };
        var unit = CysatorDisplayText.ForName(position.Unit);
        var dedupKey = DedupKey(basisCode, description, unit, resources);
        return new KnrLibraryPosition(
            Guid.NewGuid().ToString("D"),
            basisCode,
            catalogKind,
            table,
            column,
            publisher,
            description,
            unit,
            resources,
            sources,
            1,
            false,
            dedupKey);
    }

    /// <summary>
    /// Joins family, table and column with spaces, skipping blanks. For example, family "KNR 2-02",
    /// table "0101" and column "03" give "KNR 2-02 0101 03". ShortLabel is used only when all three
    /// are empty. Table and column are returned as stored, even when blank.
    /// </summary>
    public static (string Kod, string Rodzaj, string Tabela, string Kol) FormatBasis(CysatorStoredCatalogBasis catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var head = catalog.CatalogFamily ?? string.Empty;
        var list = new List<string>();
        if (head.Length > 0) list.Add(head);
        if (!string.IsNullOrWhiteSpace(catalog.Table)) list.Add(catalog.Table);
        if (!string.IsNullOrWhiteSpace(catalog.Column)) list.Add(catalog.Column);
        var code = list.Count > 0 ? string.Join(" ", list) : (catalog.ShortLabel ?? string.Empty);
        return (code, head, catalog.Table, catalog.Column);
    }
    public static string? Publisher(CysatorStoredCatalogBasis catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // The publisher is the first tab segment, and none is given when that segment is blank or
        // equal to the catalog family.
        if (catalog.Tab.Segments.Count == 0)
        {
            return null;
        }
        var first = catalog.Tab.Segments[0];
        return string.IsNullOrWhiteSpace(first) || first == catalog.CatalogFamily ? null : first;
    }
}
