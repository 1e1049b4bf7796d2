/*
 * Turns a read-only imported estimate into tree nodes and grid rows that show stored values as raw
 * file text, never as recomputed numbers. ProjectTree puts each element node first, with its
 * positions nested under it. Orphan positions follow at the top level. One resource dictionary
 * summary node comes last, and only when the dictionary has entries. Each position node holds its
 * measurements first and then its resource inputs. FormatNumber and FormatVector choose the text
 * for a field by its parse status, and ProjectTotals hands off to StoredEstimateGridProjection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysator.Domain;

namespace Cysator.Desktop.ImportViewer;

public static class ReadonlyEstimateProjection
{
    /// <summary>
    /// Every tree label begins with this text in square brackets, and every overhead row carries it
    /// in its own column, so each shown value is marked as read from the file.
    /// </summary>
    public const string FileValueLabel = "wartość z pliku";

    public static IReadOnlyList<StoredValueTreeNode> ProjectTree(CysatorReadonlyEstimate estimate)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        // The capacity fits exactly only when the dictionary is empty, because a non-empty
        // dictionary adds one more root node.
        var nodes = new List<StoredValueTreeNode>(estimate.Elements.Count + estimate.OrphanPositions.Count);
        foreach (var element in estimate.Elements)
        {
            nodes.Add(ElementNode(element));
        }

        foreach (var orphan in estimate.OrphanPositions)
        {
            nodes.Add(PositionNode(orphan));
        }

        // An empty dictionary adds no "RMS ZEST" root at all. With three entries, the root label
        // ends in "(3)" and the node holds three child nodes.
        if (estimate.ResourceDictionary.Count > 0)
        {
            var children = estimate.ResourceDictionary.Select(DictionaryNode).ToArray();
            nodes.Add(new StoredValueTreeNode("RMS ZEST", $"[{FileValueLabel}] Słownik nakładów RMS ZEST ({children.Length})", children));
        }

        return nodes;
    }

    public static IReadOnlyList<StoredOverheadDisplayRow> ProjectOverheads(CysatorReadonlyEstimate estimate)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        // Rows keep the file order. A missing name shows a placeholder, while a missing
        // abbreviation or missing basis flags become empty text. The last three columns are always
        // empty strings.
        return estimate.Overheads
            .Select(o => new StoredOverheadDisplayRow(
                o.Name ?? "(brak nazwy)",
                o.Abbreviation ?? string.Empty,
                FormatNumber(o.Rate),
                o.Rate.Status.ToString(),
                o.BasisFlagsRaw ?? string.Empty,
                o.IsVat,
                FileValueLabel,
                "",
                "",
                ""))
            .ToArray();
    }

    public static IReadOnlyList<StoredTotalDisplayRow> ProjectTotals(CysatorReadonlyEstimate estimate) =>
        StoredEstimateGridProjection.ProjectTotals(estimate);

    private static StoredValueTreeNode ElementNode(CysatorReadonlyElement element)
    {
        var children = element.Positions.Select(PositionNode).ToArray();
        // The id and name parts are left out when null, not replaced by placeholders. Here wn is
        // formatted as a single number field and kn as a vector.
        var label = $"[{FileValueLabel}] {element.SectionName}" + (element.SourceId is null ? string.Empty : $" id={element.SourceId}")
            + (element.Name is null ? string.Empty : $" — {element.Name}") + $" · wn={FormatNumber(element.Wn)} · kn={FormatVector(element.Kn)}";
        return new StoredValueTreeNode("ELEMENT", label, children);
    }

    private static StoredValueTreeNode PositionNode(CysatorReadonlyPosition position)
    {
        var children = new List<StoredValueTreeNode>(position.Measurements.Count + position.ResourceInputs.Count);
        foreach (var m in position.Measurements)
        {
            var kind = m.IsAdditional ? "DODATKOWY OBMIAR" : "PRZEDMIAR";
            children.Add(new StoredValueTreeNode(kind, $"[{FileValueLabel}] {kind} · {m.ExpressionRaw ?? "(brak ob)"}"));
        }

        foreach (var r in position.ResourceInputs)
        {
            var group = r.ResolvedType ?? "?";
            var name = r.ResolvedName ?? "(nierozpoznany nakład)";
            children.Add(new StoredValueTreeNode("RMS", $"[{FileValueLabel}] {group} · {name} · n={r.ResourceRefRaw ?? "(brak)"} · nz={FormatVector(r.Nz)} · il={FormatNumber(r.Quantity)}"));
        }

        // Family, table and column are joined with spaces, and null or empty parts are skipped.
        // For example, family "KNR", table "2-02" and a null column give "KNR 2-02". ShortLabel is
        // used only when all three parts are empty, and when it is also null the segment is
        // dropped from the label.
        var catalogBasis = string.Join(" ", new[] { position.CatalogBasis.CatalogFamily, position.CatalogBasis.Table, position.CatalogBasis.Column }.Where(part => !string.IsNullOrEmpty(part)));
        if (string.IsNullOrEmpty(catalogBasis))
        {
            catalogBasis = position.CatalogBasis.ShortLabel ?? string.Empty;
        }

        // Unlike the element label, missing quantity, unit and unit price show "(brak)", so these
        // segments always appear.
        var label = $"[{FileValueLabel}] {position.SectionName}" + (position.SourceId is null ? string.Empty : $" id={position.SourceId}")
            + (string.IsNullOrEmpty(catalogBasis) ? string.Empty : $" · {catalogBasis}")
            + (position.Name is null ? string.Empty : $" — {position.Name}")
            + $" · ob={position.QuantityRaw ?? "(brak)"}"
            + $" · jm={position.Unit ?? "(brak)"}"
            + $" · cj={position.UnitPriceRaw ?? "(brak)"}"
            + $" · kj={FormatVector(position.Kj)}"
            + $" · wn={FormatVector(position.Wn)}";
        return new StoredValueTreeNode("POZYCJA", label, children);
    }

    private static StoredValueTreeNode DictionaryNode(CysatorReadonlyResourceDictionaryEntry entry)
    {
        var label = $"[{FileValueLabel}] {entry.Type ?? "?"} · {entry.Name ?? "(brak nazwy)"}" + (entry.SourceId is null ? string.Empty : $" · id={entry.SourceId}")
            + $" · ce={FormatNumber(entry.PurchasePrice)} · cw={FormatNumber(entry.CatalogPrice)} · il={FormatNumber(entry.Quantity)}" + (entry.Unit is null ? string.Empty : $" · jm={entry.Unit}");
        return new StoredValueTreeNode("RMS ZEST", label);
    }

    /// <summary>
    /// Valid fields show their raw text unchanged. Absent and Empty fields get fixed placeholders,
    /// and any other status keeps the raw text followed by the status name in brackets, for example
    /// "raw [Status]".
    /// </summary>
    public static string FormatNumber(CysatorStoredNumberField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        return field.Status switch
        {
            CysatorStoredParseStatus.Absent => "(brak)",
            CysatorStoredParseStatus.Empty => "(puste)",
            CysatorStoredParseStatus.Valid => field.Raw ?? "(brak)",
            _ => (field.Raw ?? "(brak)") + " [" + field.Status + "]",
        };
    }

    /// <summary>
    /// Only the raw Tab text is shown. Unlike FormatNumber, a status other than Absent or Empty is
    /// not appended.
    /// </summary>
    public static string FormatVector(CysatorStoredNumberVector vector)
    {
        ArgumentNullException.ThrowIfNull(vector);
        if (vector.Tab.Status == CysatorStoredParseStatus.Absent) return "(brak)";
        if (vector.Tab.Status == CysatorStoredParseStatus.Empty) return "(puste)";
        return vector.Tab.Raw ?? "(brak)";
    }
}
