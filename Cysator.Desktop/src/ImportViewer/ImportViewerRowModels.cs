/*
 * Holds immutable display rows for the import viewer: POZYCJA positions, skipped and non-POZYCJA
 * sections, stored value-graph nodes, overhead and cumulative-total rows, and source or semantic
 * diagnostics. Each type takes its values through the constructor and exposes get-only properties;
 * most also derive a one-line Summary string from them. ImportViewerSnapshot keeps lists of these
 * rows. ImportViewerDiagnosticSummaries reads DiagnosticDisplayRow Code and KeyName and
 * SkippedStructuralDisplayRow StructuralStatus to build its breakdowns. Only some constructors
 * reject null arguments; the position, skipped-section, non-POZYCJA and diagnostic rows store
 * whatever they are given.
 */
namespace Cysator.Desktop.ImportViewer;


/// <summary>Wiersz POZYCJA do siatki viewera (bez formatowania polskiego w modelu).</summary>
public sealed class PozycjaDisplayRow
{
    /// <summary>
    /// Quantity and price are kept as strings, not numbers. Catalog and element are optional
    /// trailing parameters that default to empty, and the property assignment order differs from
    /// the parameter order.
    /// </summary>
    public PozycjaDisplayRow(
        int sectionIndex,
        string id,
        string name,
        string quantity,
        string unitPrice,
        string unit,
        string status,
        bool isPartial,
        string catalog = "",
        string element = "")
    {
        SectionIndex = sectionIndex;
        Id = id;
        Element = element;
        Catalog = catalog;
        Name = name;
        Quantity = quantity;
        UnitPrice = unitPrice;
        Unit = unit;
        Status = status;
        IsPartial = isPartial;
    }

    public int SectionIndex { get; }
    public string Id { get; }
    public string Element { get; }
    public string Catalog { get; }
    public string Name { get; }
    public string Quantity { get; }
    public string UnitPrice { get; }
    public string Unit { get; }
    public string Status { get; }
    /// <summary>
    /// If any row has IsPartial set, the snapshot resolves to PartialPositions.
    /// </summary>
    public bool IsPartial { get; }
}

/// <summary>Sekcja POZYCJA pominięta semantycznie (np. structural_skipped).</summary>
public sealed class SkippedStructuralDisplayRow
{
    public SkippedStructuralDisplayRow(int sectionIndex, string structuralStatus)
    {
        SectionIndex = sectionIndex;
        StructuralStatus = structuralStatus;
    }

    public int SectionIndex { get; }
    public string StructuralStatus { get; }
    /// <summary>
    /// For example, section 3 with status structural_skipped gives "Sekcja 3 — structural_skipped".
    /// </summary>
    public string Summary => $"Sekcja {SectionIndex} — {StructuralStatus}";
}

/// <summary>Sekcja .cysator spoza exact <c>POZYCJA</c> (non-goal semantyczny).</summary>
public sealed class NonPozycjaSectionDisplayRow
{
    public NonPozycjaSectionDisplayRow(int sectionIndex, string name, int entryCount)
    {
        SectionIndex = sectionIndex;
        Name = name;
        EntryCount = entryCount;
    }

    public int SectionIndex { get; }
    public string Name { get; }
    public int EntryCount { get; }
    /// <summary>
    /// The noun "wpisów" is fixed for any EntryCount; index 2, name X and 5 entries give "[2] X (5
    /// wpisów) — bez interpretera semantycznego".
    /// </summary>
    public string Summary =>
        $"[{SectionIndex}] {Name} ({EntryCount} wpisów) — bez interpretera semantycznego";
}

/// <summary>
/// Typowany podgląd <see cref="Cysator.Estimate.ValueGraph.EstimateValue"/> ze store.
/// Wysoka dozwolona struktura: lekki węzeł drzewa lub wiersz tabeli (domyślnie drzewo).
/// </summary>
public sealed class StoredValueTreeNode
{
    public StoredValueTreeNode(
        string kind,
        string summary,
        IReadOnlyList<StoredValueTreeNode>? children = null)
    {
        // Kind must be non-blank, while Summary may be empty. Children are copied into a new
        // array, so a null list becomes a leaf and later changes to the caller's list do not reach
        // the node.
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        ArgumentNullException.ThrowIfNull(summary);
        Kind = kind;
        Summary = summary;
        Children = (children ?? Array.Empty<StoredValueTreeNode>()).ToArray();
    }

    /// <summary>np. FormulaValue, CompositeValue, SparseResolutionChainValue.</summary>
    public string Kind { get; }
    public string Summary { get; }
    public IReadOnlyList<StoredValueTreeNode> Children { get; }
}

/// <summary>
/// Wiersz definicji narzutu ze store — wyłącznie op_/flags/status (bez wyliczania kosztu).
/// </summary>
public sealed class StoredOverheadDisplayRow
{
    public StoredOverheadDisplayRow(
        string name,
        string abbreviation,
        string rateDisplay,
        string rateStatus,
        string basisFlagsRaw,
        bool isVat,
        string sourceLabel,
        string valueDisplay = "",
        string basisTooltip = "",
        string valueTooltip = "")
    {
        // Every string must be non-null. The three optional ones default to empty strings, so
        // Summary and bindings never see null.
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(abbreviation);
        ArgumentNullException.ThrowIfNull(rateDisplay);
        ArgumentNullException.ThrowIfNull(rateStatus);
        ArgumentNullException.ThrowIfNull(basisFlagsRaw);
        ArgumentNullException.ThrowIfNull(sourceLabel);
        ArgumentNullException.ThrowIfNull(valueDisplay);
        ArgumentNullException.ThrowIfNull(basisTooltip);
        ArgumentNullException.ThrowIfNull(valueTooltip);

        Name = name;
        Abbreviation = abbreviation;
        RateDisplay = rateDisplay;
        RateStatus = rateStatus;
        BasisFlagsRaw = basisFlagsRaw;
        IsVat = isVat;
        SourceLabel = sourceLabel;
        ValueDisplay = valueDisplay;
        BasisTooltip = basisTooltip;
        ValueTooltip = valueTooltip;
    }

    public string Name { get; }
    public string Abbreviation { get; }
    public string RateDisplay { get; }
    /// <summary>np. wartość liczbowa · jawny ułamek · jawne 0%</summary>
    public string RateStatus { get; }
    /// <summary>Surowe pole op_ (np. pppn; pusty = none).</summary>
    public string BasisFlagsRaw { get; }
    public bool IsVat { get; }
    public string SourceLabel { get; }

    /// <summary>Wyliczona wartość narzutu (Decimal jako string invariant) lub pusty / app_blocking.</summary>
    public string ValueDisplay { get; }

    /// <summary>Tooltip dla komórki op_ (obciążalność + BasisFlagsRaw + kolejność).</summary>
    public string BasisTooltip { get; }

    /// <summary>Tooltip dla komórki wartości (decimal + poprzednia wartość PL + literał baseline).</summary>
    public string ValueTooltip { get; }

    /// <summary>
    /// Empty flags and a false IsVat are skipped. Abbreviation A, Name N, RateDisplay 10,
    /// RateStatus S, no flags, IsVat true and SourceLabel L give "A N · 10 (S) · VAT · L";
    /// ValueDisplay and the tooltips are not included.
    /// </summary>
    public string Summary =>
        $"{Abbreviation} {Name} · {RateDisplay} ({RateStatus})"
        + (string.IsNullOrEmpty(BasisFlagsRaw) ? "" : " · " + BasisFlagsRaw)
        + (IsVat ? " · VAT" : "")
        + " · " + SourceLabel;
}

/// <summary>
/// Wiersz jawnej wartości skumulowanej ze store — wyłącznie wartość jawna inputu (bez wyliczania min/max).
/// </summary>
public sealed class StoredTotalDisplayRow
{
    public StoredTotalDisplayRow(
        string scope,
        string label,
        string key,
        string raw,
        string sourceLabel,
        string? labor = null,
        string? material = null,
        string? equipment = null,
        string? narzuty = null,
        string? value = null,
        string? z = null)
    {
        // Only the five identifying strings are required; the per-column values are optional.
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(raw);
        ArgumentNullException.ThrowIfNull(sourceLabel);

        Scope = scope;
        Label = label;
        Key = key;
        Raw = raw;
        SourceLabel = sourceLabel;
        // RateDisplay has no constructor parameter and stays empty for every total row.
        RateDisplay = string.Empty;
        Labor = labor ?? string.Empty;
        Material = material ?? string.Empty;
        Equipment = equipment ?? string.Empty;
        Narzuty = narzuty ?? string.Empty;
        // Value falls back to Raw when not supplied, while the other columns fall back to empty
        // strings.
        Value = value ?? raw;
        Z = z ?? string.Empty;
    }

    public string Scope { get; }
    public string Label { get; }
    public string Key { get; }
    public string Raw { get; }
    public string SourceLabel { get; }
    public string RateDisplay { get; }

    /// <summary>Kolumna R (obops_new) kalkulacji szczegółowej.</summary>
    public string Labor { get; }

    /// <summary>Kolumna M (matew).</summary>
    public string Material { get; }

    /// <summary>Kolumna S (sprzrbh).</summary>
    public string Equipment { get; }

    /// <summary>Kolumna N (nnpzm).</summary>
    public string Narzuty { get; }

    /// <summary>Kolumna V.</summary>
    public string Value { get; }

    /// <summary>Kolumna Z — wypełniona dla obj (jako quantity) i ro (jako total).</summary>
    public string Z { get; }

    /// <summary>
    /// Summary shows Raw, not Value, so a separately supplied value does not appear here.
    /// </summary>
    public string Summary => $"{Scope} · {Label} · {Key}={Raw} · {SourceLabel}";
}

/// <summary>Jawna diagnostyka źródła lub semantyki.</summary>
public sealed class DiagnosticDisplayRow
{
    public DiagnosticDisplayRow(
        DiagnosticOrigin origin,
        string code,
        string message,
        string? sectionName,
        string? keyName,
        int? lineNumber,
        int? sectionIndex = null)
    {
        Origin = origin;
        Code = code;
        Message = message;
        SectionName = sectionName;
        KeyName = keyName;
        LineNumber = lineNumber;
        SectionIndex = sectionIndex;
    }

    public DiagnosticOrigin Origin { get; }

    /// <summary>
    /// Any origin other than Source is labelled as semantic.
    /// </summary>
    public string OriginLabel => Origin == DiagnosticOrigin.Source
        ? "Źródło"
        : "Semantyka";

    public string Code { get; }
    public string Message { get; }
    public string? SectionName { get; }
    public string? KeyName { get; }
    public int? LineNumber { get; }
    public int? SectionIndex { get; }

    /// <summary>
    /// A missing line number renders as an em dash, which Summary reuses.
    /// </summary>
    public string LineDisplay => LineNumber?.ToString() ?? "—";

    public string Summary
    {
        get
        {
            // Code C, key k, message m, no line and section 4 give "C [k] — m (linia —, sekcja
            // 4)". Without a section index the tail reads ", globalna/nieprzypisana".
            var keyPart = string.IsNullOrEmpty(KeyName) ? string.Empty : " [" + KeyName + "]";
            var sectionPart = SectionIndex is { } idx
                ? $", sekcja {idx}"
                : ", globalna/nieprzypisana";
            return $"{Code}{keyPart} — {Message} (linia {LineDisplay}{sectionPart})";
        }
    }
}
