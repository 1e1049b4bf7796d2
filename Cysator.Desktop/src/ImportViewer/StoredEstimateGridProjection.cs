/*
 * Turns a read-only stored estimate into display rows for a tree grid, a totals table and an
 * overheads table. A working estimate can be laid over it to replace file values with edited line
 * values, and a session calculation can add results on top. Project walks the element groups
 * recursively: each element row holds its child elements, then its positions, then a subtotal row,
 * and each position row holds measurement rows and resource rows. One numbering object is shared
 * through the walk, so Lp values follow walk order, and ProjectTotals repeats the same walk with a
 * fresh numbering. Search and Flatten turn the built tree into the flat list the grid shows, and a
 * private ProjectScope carries the indexed working lines, session, resource dictionary and price
 * edits down the recursion.
 */
using System.Globalization;
using System.Text;
using Cysator.Domain;
using Cysator.Reporting.Stored;

namespace Cysator.Desktop.ImportViewer;

/// <summary>Projects immutable <see cref="CysatorReadonlyEstimate"/> rows for inspection in the grid.</summary>
public static class StoredEstimateGridProjection
{
    /// <summary>
    /// Placeholder text that ResolveOverheadAmount returns when the rules layer yields "—". It is
    /// the same dash, so the shown text does not change, but a tooltip is attached.
    /// </summary>
    internal const string MissingOverheadAmount = "—";

    /// <summary>
    /// Tooltip paired with MissingOverheadAmount. ResolveOverheadAmount returns the two together
    /// and returns an empty tooltip with any known amount.
    /// </summary>
    internal const string MissingOverheadAmountTooltip = "brak kwoty w pliku";

    /// <summary>Builds display rows for a stored estimate, optionally annotated with a working session.</summary>
    public static IReadOnlyList<StoredEstimateGridRow> Project(
        CysatorReadonlyEstimate estimate,
        WorkingEstimate? working = null,
        StoredSessionOverlay? session = null)
    {
        // Only the estimate is required. With a null working estimate or null session, position
        // rows show file values only.
        ArgumentNullException.ThrowIfNull(estimate);

        // Without a working estimate, the line index and price edits become empty dictionaries, so
        // later lookups need no null checks.
        var scope = new ProjectScope(
            IndexWorkingLines(working),
            session,
            estimate.ResourceDictionary,
            working?.ResourceEdits.ZestPrices ?? new Dictionary<int, string>());
        // One numbering instance serves the whole pass, and element and orphan rows draw from it
        // in sequence. Creating a second instance partway through would restart the Lp sequence.
        var numbering = new CysatorStoredPreviewNumbering();
        // The capacity counts raw elements plus orphans. Grouping can give fewer roots, so this is
        // only a size hint.
        var rows = new List<StoredEstimateGridRow>(estimate.Elements.Count + estimate.OrphanPositions.Count);
        // Elements are numbered in the order CysatorReadonlyElementGroups.Build returns them.
        // ProjectTotals uses the same sequence, so Lp values agree between the grid and the totals
        // table.
        foreach (var node in CysatorReadonlyElementGroups.Build(estimate.Elements))
            rows.Add(ElementRow(node, numbering, parentLp: null, indent: 0, scope));

        // Positions with no element come after every element row and take their Lp from the orphan
        // counter, not from a parent Lp.
        foreach (var position in estimate.OrphanPositions)
            rows.Add(PositionRow(position, numbering.NextOrphanPozycja(), indent: 0, scope));

        // Only root rows are returned. Descendants are in each row's Children and reach the grid
        // through Flatten or Search.
        return rows;
    }

    /// <summary>
    /// Builds the session panel text. With no session it returns a fixed prompt. Otherwise the
    /// first line holds the caption and stale marker, and the second line holds the netto, VAT and
    /// brutto totals in Polish format, the refusal summary and the provenance.
    /// </summary>
    public static string FormatSessionSummary(StoredSessionOverlay? session)
    {
        if (session is null)
            return "Brak przeliczenia sesji. Wpisz VAT i naciśnij Przelicz. Kp i Z nie są doliczane w L1 (są już w cj).";

        // The stale marker is added right after the caption, and only when IsStale is set.
        var stale = session.IsStale ? " Wynik nieaktualny — przelicz." : string.Empty;
        return "Podsumowanie sesji — " + session.DisplayCaption + stale + Environment.NewLine +
               "Suma linii sesji — nie L3 kosztorysu. Netto " + CysatorPolishNumberFormat.Format(session.Netto) +
               " | VAT " + CysatorPolishNumberFormat.Format(session.VatAmount) +
               " | brutto " + CysatorPolishNumberFormat.Format(session.Brutto) + ". " +
               session.RefusalSummary + ". " + session.Provenance;
    }

    /// <summary>
    /// Case- and diacritic-insensitive substring match over Nazwa/Opis/Podstawa/Lp/Id. Parents of a matching
    /// row stay visible so the Dzial -> Pozycja -> R/M/S structure is kept while searching; non-matching
    /// descendants are removed.
    /// </summary>
    public static IReadOnlyList<StoredEstimateGridRow> Search(
        IEnumerable<StoredEstimateGridRow> roots,
        string? query)
    {
        // A null roots sequence throws, while a null or blank query is allowed and means no
        // filter.
        ArgumentNullException.ThrowIfNull(roots);
        // The query is folded the same way as row text, so an ordinal Contains is enough. For
        // example, "  Łączenie " folds to "laczenie".
        var needle = FoldForSearch(query);
        // An empty query returns the expanded-only Flatten view. A real search instead walks every
        // descendant, whatever its IsExpanded value.
        if (needle.Length == 0)
            return Flatten(roots);

        var result = new List<StoredEstimateGridRow>();
        // Each root subtree is appended in pre-order, with only the rows that match or that lead
        // to a match left in place.
        foreach (var row in roots)
            AppendMatching(row, needle, result);
        return result;
    }

    /// <summary>Returns whether <paramref name="row"/> or any descendant matches <paramref name="needle"/>.</summary>
    private static bool AppendMatching(
        StoredEstimateGridRow row,
        string needle,
        List<StoredEstimateGridRow> result)
    {
        // A row matches itself when the folded join of Description, Basis, Lp and FileId,
        // separated by spaces, contains the needle.
        var matchesSelf = FoldForSearch(row.Description + " " + row.Basis + " " + row.Lp + " " + row.FileId)
            .Contains(needle, StringComparison.Ordinal);

        // Marks where this row's subtree begins in the shared list, so the whole subtree can be
        // rolled back if nothing in it matches.
        var start = result.Count;
        // The row goes in before its children, which keeps every parent above its descendants in
        // the flat result.
        result.Add(row);
        var anyChildMatch = false;
        // The |= operator still evaluates every call, so every child is visited and cleans up
        // after itself even after an earlier child has matched.
        foreach (var child in row.Children)
            anyChildMatch |= AppendMatching(child, needle, result);

        // When this row matches but a child does not, that child has already removed itself, so a
        // matching parent does not bring back its non-matching descendants.
        if (matchesSelf || anyChildMatch)
            return true;

        // Cuts the list back to the saved start, removing this row and everything added under it.
        // For example, a position whose two resource rows also fail to match adds three rows and
        // then removes all three.
        result.RemoveRange(start, result.Count - start);
        return false;
    }

    /// <summary>
    /// Folds text for searching: null or blank input gives an empty string. Otherwise the text is
    /// trimmed and lower-cased with invariant rules, ł is mapped to l, and combining marks are
    /// removed.
    /// </summary>
    internal static string FoldForSearch(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        // Lower-casing runs first, so Ł has already become ł and one Replace covers both cases.
        // The explicit mapping is needed because FormD does not decompose ł.
        var folded = text.Trim().ToLowerInvariant().Replace('ł', 'l');
        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // below can then drop.
        var decomposed = folded.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            // Non-spacing marks such as the acute and the ogonek are skipped, so "ó" becomes "o"
            // and "ą" becomes "a".
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>Expanded rows in grid order — roots and visible descendants only.</summary>
    public static IReadOnlyList<StoredEstimateGridRow> Flatten(
        IEnumerable<StoredEstimateGridRow> roots)
    {
        // Walks depth-first in pre-order. A collapsed row is listed, but none of its descendants
        // are, whatever their own IsExpanded value.
        ArgumentNullException.ThrowIfNull(roots);
        var visible = new List<StoredEstimateGridRow>();
        foreach (var row in roots)
            AppendVisible(row, visible);
        return visible;
    }

    /// <summary>
    /// Builds the overhead table. Rows are ordered by rank, and each gets a name fallback, the
    /// formatted rate with its parse status, a basis label with a raw flag line, and an amount or
    /// placeholder with a tooltip.
    /// </summary>
    public static IReadOnlyList<StoredOverheadDisplayRow> ProjectOverheads(CysatorReadonlyEstimate estimate)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        // OrderBy is a stable sort, so overheads with equal rank keep their file order.
        // RankOverhead gives 3 to abbreviations that OverheadRank reports as negative.
        var ordered = estimate.Overheads.OrderBy(o => RankOverhead(o.Abbreviation)).ToList();
        var rows = ordered.Select(o =>
        {
            // Empty or null raw flags give an empty basis and an empty flag line.
            var (basis, flagLine) = MapOverheadBasis(o.BasisFlagsRaw);
            var (amount, amountNote) = ResolveOverheadAmount(estimate, o);
            // An empty display name is replaced by "(brak nazwy)" in the row below.
            var nameRaw = CysatorDisplayText.ForName(o.Name);
            // A row counts as VAT when IsVat is set or its abbreviation is exactly "V". VAT rows
            // add the header-VAT note to the tooltip when TryStoredHeaderVat succeeds, and other
            // rows keep just the amount note.
            return new StoredOverheadDisplayRow(
                string.IsNullOrEmpty(nameRaw) ? "(brak nazwy)" : nameRaw,
                o.Abbreviation ?? string.Empty,
                CysatorPolishNumberFormat.FormatField(o.Rate),
                o.Rate.Status.ToString(),
                basis,
                o.IsVat,
                "wartość z pliku",
                amount,
                flagLine,
                o.IsVat || o.Abbreviation == "V"
                    ? JoinTooltip(
                        amountNote,
                        CysatorStoredPreviewRules.TryStoredHeaderVat(estimate, out _)
                            ? "z pliku: wn nagłówka kosztorysu (3. wartość)"
                            : amountNote)
                    : amountNote);
        }).ToList();

        /* VAT określa ustalenie ramy — w pliku może go nie być obok narzutów. */
        if (!rows.Any(row => row.IsVat || row.Abbreviation == "V")
            && CysatorStoredPreviewRules.TryStoredHeaderVat(estimate, out var headerVat))
        {
            // A VAT row is created only when no overhead row is VAT and the header VAT can be
            // read. It has no rate, a status of Absent, and the header value formatted as its
            // amount.
            rows.Add(new StoredOverheadDisplayRow(
                "VAT",
                "V",
                string.Empty,
                CysatorStoredParseStatus.Absent.ToString(),
                string.Empty,
                true,
                "wartość z pliku",
                CysatorPolishNumberFormat.Format(headerVat),
                string.Empty,
                "z pliku: wn nagłówka kosztorysu (3. wartość)"));
        }

        // Overhead rows come first, followed by any VAT row created from the header.
        return rows;
    }

    /// <summary>
    /// Builds the totals table in this order: element rows in the same walk order as Project, then
    /// netto, VAT and an optional brutto summary row, the first multiplier set, checksum entries,
    /// and finally raw entries from unassigned sections.
    /// </summary>
    public static IReadOnlyList<StoredTotalDisplayRow> ProjectTotals(CysatorReadonlyEstimate estimate)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        var rows = new List<StoredTotalDisplayRow>();
        // A fresh numbering driven by the same NextRootDzial and NextChildDzial calls as
        // ElementRow. Here the lp only advances the counter and seeds child numbers; it is not
        // stored in the row.
        var numbering = new CysatorStoredPreviewNumbering();
        foreach (var node in CysatorReadonlyElementGroups.Build(estimate.Elements))
            AppendTotal(node, numbering, parentLp: null, rows);
        // An empty NettoText is shown as "—" in both the value column and the last column.
        var summary = StoredValueReportComposer.ComposeSummary(estimate);
        rows.Add(new StoredTotalDisplayRow(
            "PODSUMOWANIE",
            "Podsumowanie kosztorysu — netto (suma wa działów z pliku)",
            "netto",
            summary.NettoText.Length > 0 ? summary.NettoText : "—",
            "wartość z pliku",
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            summary.NettoText.Length > 0 ? summary.NettoText : "—"));
        // The VAT row is always added. When VatAmount is null, VatNote becomes the description and
        // the value is "—".
        rows.Add(new StoredTotalDisplayRow(
            "PODSUMOWANIE",
            summary.VatAmount is null ? summary.VatNote : "VAT (z pliku)",
            "VAT",
            summary.VatAmount is null ? "—" : CysatorPolishNumberFormat.Format(summary.VatAmount.Value),
            "wartość z pliku",
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            summary.VatAmount is null ? "—" : CysatorPolishNumberFormat.Format(summary.VatAmount.Value)));
        // The brutto row is added only when the summary has a value.
        if (summary.Brutto is { } brutto)
            rows.Add(new StoredTotalDisplayRow(
                "PODSUMOWANIE",
                "Brutto (z pliku)",
                "brutto",
                CysatorPolishNumberFormat.Format(brutto),
                "wartość z pliku",
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                CysatorPolishNumberFormat.Format(brutto)));
        // Only the first multiplier set is shown, as one combined "R | M | S" text plus one
        // separate column for each.
        if (estimate.Multipliers.Count > 0)
        {
            var mnoz = estimate.Multipliers[0];
            rows.Add(new StoredTotalDisplayRow(
                "MNOŻNIKI RMS",
                "Mnożniki RMS (z pliku, raz)",
                "wr/wm/ws",
                string.Join(" | ", [
                    "R " + CysatorPolishNumberFormat.FormatField(mnoz.Labor),
                    "M " + CysatorPolishNumberFormat.FormatField(mnoz.Material),
                    "S " + CysatorPolishNumberFormat.FormatField(mnoz.Equipment)]),
                "wartość z pliku",
                CysatorPolishNumberFormat.FormatField(mnoz.Labor),
                CysatorPolishNumberFormat.FormatField(mnoz.Material),
                CysatorPolishNumberFormat.FormatField(mnoz.Equipment),
                string.Empty,
                string.Empty));
        }

        // Keyed checksum entries use the upper-case label. Lines without a key use the lower-case
        // label with the key "zapis".
        foreach (var sumy in estimate.Checksums)
        {
            foreach (var entry in sumy.Entries)
                rows.Add(FileRow("SUMA KONTROLNA", entry.Key, entry.RawValue));
            foreach (var bare in sumy.BareLines)
                rows.Add(FileRow("Suma kontrolna", "zapis", bare));
        }

        // Sections with no assigned meaning are listed under their own section name, with keyed
        // entries first and then bare lines.
        foreach (var other in estimate.UnassignedSections)
        {
            foreach (var entry in other.Entries)
                rows.Add(FileRow(other.SectionName, entry.Key, entry.RawValue));
            foreach (var bare in other.BareLines)
                rows.Add(FileRow(other.SectionName, "zapis", bare));
        }

        return rows;
    }

    /// <summary>
    /// Builds a raw-value row whose description is the label plus " · " plus the key. The four slot
    /// columns and the last column stay null.
    /// </summary>
    private static StoredTotalDisplayRow FileRow(string label, string key, string raw) =>
        new(label, label + " · " + key, key, CysatorDisplayText.ForSingleLine(raw), "wartość z pliku", null, null, null, null, null);

    /// <summary>
    /// Collects the non-empty raw fields nu, mpn, uw, opn and prn, plus any quantity annotations,
    /// joined with "; ". For example, NuRaw "3" and PrnRaw "x" give "nu=3; prn=x".
    /// </summary>
    private static string FormatRetainedPositionFields(CysatorReadonlyPosition position)
    {
        var parts = new List<string>();
        AddRaw(parts, "nu", position.NuRaw);
        AddRaw(parts, "mpn", position.MpnRaw);
        AddRaw(parts, "uw", position.UwRaw);
        AddRaw(parts, "opn", position.OpnRaw);
        AddRaw(parts, "prn", position.PrnRaw);
        var quantityNotes = QuantityAnnotation(position.QuantityRaw);
        if (quantityNotes.Length > 0)
            parts.Add(quantityNotes);
        return string.Join("; ", parts);
    }

    private static void AddRaw(List<string> parts, string key, string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return;
        parts.Add(key + "=" + CysatorDisplayText.ForSingleLine(raw));
    }

    private static void AppendTotal(
        CysatorReadonlyElementNode node,
        CysatorStoredPreviewNumbering numbering,
        string? parentLp,
        List<StoredTotalDisplayRow> rows)
    {
        // Uses the same numbering calls as ElementRow, so each element draws the same counter
        // value in both walks.
        var lp = parentLp is null
            ? numbering.NextRootDzial()
            : numbering.NextChildDzial(parentLp);
        // The name falls back from Name to SourceId to SectionName. ElementRow skips SourceId and
        // shows the id separately.
        var name = CysatorDisplayText.ForName(node.Element.Name ?? node.Element.SourceId ?? node.Element.SectionName);
        // Columns hold the Wa value, Kn slots 0 to 2 (slots out of range become Missing through
        // SlotField), overhead 0, the resolved item value and overhead 1.
        rows.Add(new StoredTotalDisplayRow(
            "ELEMENT",
            name,
            "R/M/S/Kp/Z/Wartość",
            CysatorPolishNumberFormat.Display(node.Element.Wa).Text,
            "wartość z pliku",
            CysatorPolishNumberFormat.Display(SlotField(node.Element.Kn, 0)).Text,
            CysatorPolishNumberFormat.Display(SlotField(node.Element.Kn, 1)).Text,
            CysatorPolishNumberFormat.Display(SlotField(node.Element.Kn, 2)).Text,
            CysatorPolishNumberFormat.Display(CysatorStoredPreviewRules.ResolveElementOverhead(node.Element, 0)).Text,
            CysatorPolishNumberFormat.Display(CysatorStoredPreviewRules.ResolveElementItemValue(node.Element).Field).Text,
            CysatorPolishNumberFormat.Display(CysatorStoredPreviewRules.ResolveElementOverhead(node.Element, 1)).Text));

        // Children are appended straight after their parent, which keeps the table in depth-first
        // order.
        foreach (var child in node.Children)
            AppendTotal(child, numbering, lp, rows);
    }

    private static void AppendVisible(
        StoredEstimateGridRow row,
        List<StoredEstimateGridRow> visible)
    {
        visible.Add(row);
        if (!row.IsExpanded)
            return;

        foreach (var child in row.Children)
            AppendVisible(child, visible);
    }

    /// <summary>
    /// Indexes working lines by source section index so position rows can find them. If two lines
    /// share an index, the later one wins.
    /// </summary>
    private static IReadOnlyDictionary<int, WorkingLine> IndexWorkingLines(WorkingEstimate? working)
    {
        if (working is null)
            return new Dictionary<int, WorkingLine>();

        var indexed = new Dictionary<int, WorkingLine>(working.Lines.Count);
        foreach (var line in working.Lines)
            indexed[line.SourceSectionIndex] = line;
        return indexed;
    }

    /// <summary>
    /// Builds an element row. Its children are nested element rows, then its position rows, then a
    /// closing subtotal row.
    /// </summary>
    private static StoredEstimateGridRow ElementRow(
        CysatorReadonlyElementNode node,
        CysatorStoredPreviewNumbering numbering,
        string? parentLp,
        int indent,
        ProjectScope scope)
    {
        // The element takes its number before recursing, so a parent always gets a lower number
        // than its children.
        var lp = parentLp is null
            ? numbering.NextRootDzial()
            : numbering.NextChildDzial(parentLp);
        var children = new List<StoredEstimateGridRow>();
        // Child elements are numbered before this element's positions, so position Lp values are
        // drawn after all nested element numbers.
        foreach (var child in node.Children)
            children.Add(ElementRow(child, numbering, lp, indent + 1, scope));

        foreach (var position in node.Element.Positions)
            children.Add(PositionRow(position, numbering.NextPozycja(lp), indent + 1, scope));

        // The subtotal row is the last child but uses the element's own indent, so it lines up
        // with the element row rather than with its children.
        children.Add(SubtotalRow(node.Element, indent));

        // The display name falls back from Name to SectionName, and the file id goes to its own
        // column.
        var displayName = CysatorDisplayText.ForName(node.Element.Name ?? node.Element.SectionName);
        // Element rows leave quantity, norm and unit price empty, put the Kn slots in the R, M and
        // S columns, and keep every working-line field null or false. The final two values are
        // overhead columns 0 and 1.
        return new StoredEstimateGridRow(
            StoredEstimateRowKind.Element,
            "element",
            lp,
            CysatorDisplayText.ForName(node.Element.SourceId),
            string.Empty,
            displayName,
            string.Empty,
            StoredDisplayValue.Empty,
            StoredDisplayValue.Empty,
            StoredDisplayValue.Empty,
            StoredDisplayValue.FromSlot(node.Element.Kn, 0),
            StoredDisplayValue.FromSlot(node.Element.Kn, 1),
            StoredDisplayValue.FromSlot(node.Element.Kn, 2),
            StoredDisplayValue.From(CysatorStoredPreviewRules.ResolveElementItemValue(node.Element).Field),
            JoinTooltip(
                CysatorDisplayText.ForTooltip(node.Element.Name ?? node.Element.SectionName),
                JoinTooltip(
                    node.Element.SourceId is { Length: > 0 } elementSourceId
                        ? "id pliku: " + CysatorDisplayText.ForName(elementSourceId)
                        : string.Empty,
                    StoredPreviewTooltip.FormatFields(
                        ("wn", node.Element.WnVector.Status),
                        ("kn", node.Element.Kn.Status),
                        ("wa", node.Element.Wa.Status)))),
            indent,
            children,
            null,
            false,
            false,
            false,
            false,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            false,
            false,
            null,
            StoredDisplayValue.From(CysatorStoredPreviewRules.ResolveElementOverhead(node.Element, 0)),
            StoredDisplayValue.From(CysatorStoredPreviewRules.ResolveElementOverhead(node.Element, 1)));
    }

    /// <summary>
    /// The subtotal repeats the element's own file values (Kn slots, item value and overheads) and
    /// has no Lp or id.
    /// </summary>
    private static StoredEstimateGridRow SubtotalRow(CysatorReadonlyElement element, int indent)
    {
        return new StoredEstimateGridRow(
            StoredEstimateRowKind.Subtotal,
            "subtotal",
            string.Empty,
            string.Empty,
            string.Empty,
            "Razem dział (z pliku): " + CysatorDisplayText.ForName(element.Name ?? element.SectionName),
            string.Empty,
            StoredDisplayValue.Empty,
            StoredDisplayValue.Empty,
            StoredDisplayValue.Empty,
            StoredDisplayValue.FromSlot(element.Kn, 0),
            StoredDisplayValue.FromSlot(element.Kn, 1),
            StoredDisplayValue.FromSlot(element.Kn, 2),
            StoredDisplayValue.From(CysatorStoredPreviewRules.ResolveElementItemValue(element).Field),
            "Razem dział — wartości z pliku",
            indent,
            null,
            null,
            false,
            false,
            false,
            false,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            false,
            false,
            null,
            StoredDisplayValue.From(CysatorStoredPreviewRules.ResolveElementOverhead(element, 0)),
            StoredDisplayValue.From(CysatorStoredPreviewRules.ResolveElementOverhead(element, 1)));
    }

    /// <summary>
    /// Builds a position row. Its children are measurement rows (those without content are dropped)
    /// followed by resource rows. Working-line values replace file values for name, unit, quantity
    /// and unit price, and session cells replace R, M, S, Kp and Z when they have text.
    /// </summary>
    private static StoredEstimateGridRow PositionRow(
        CysatorReadonlyPosition position,
        string lp,
        int indent,
        ProjectScope scope)
    {
        var children = new List<StoredEstimateGridRow>(
            position.Measurements.Count + position.ResourceInputs.Count);
        foreach (var measurement in position.Measurements)
        {
            var row = MeasurementRow(measurement, indent + 1);
            if (row is not null)
                children.Add(row);
        }

        // The material base is computed once from all the position's inputs and is used by
        // auxiliary-percentage material rows.
        var materialBase = CysatorStoredPreviewRules.MaterialAmountBase(position.ResourceInputs);
        foreach (var input in position.ResourceInputs)
            children.Add(ResourceRow(input, indent + 1, materialBase, scope));

        // The catalog text joins the non-empty family, table and column with spaces, and falls
        // back to ShortLabel when all three are empty.
        var catalog = string.Join(" ",
            new[]
                {
                    position.CatalogBasis.CatalogFamily,
                    position.CatalogBasis.Table,
                    position.CatalogBasis.Column
                }
                .Where(part => !string.IsNullOrEmpty(part)));
        if (string.IsNullOrEmpty(catalog))
            catalog = position.CatalogBasis.ShortLabel ?? string.Empty;

        // When no working line is found, line stays null and every line?. access below falls back
        // to the file value.
        scope.Lines.TryGetValue(position.SectionIndex, out var line);
        var quantity = line?.Quantity.CurrentRaw ?? position.QuantityRaw;
        var itemValue = CysatorStoredPreviewRules.ResolvePositionItemValue(position);
        // Gives "—" when the stored value is Absent or Missing. That text picks the tooltip note
        // and is re-parsed for the session difference.
        var positionValue = PositionValue(position);
        // Returns empty cells when there is no session or TryLine finds no line for this id.
        var cells = ResolveSessionCells(scope.Session, line?.LineId, positionValue);
        // The tooltip nests, in order, the name, file id, value note, cjw or session note, field
        // statuses and retained raw fields. JoinTooltip drops any empty part.
        return new StoredEstimateGridRow(
            StoredEstimateRowKind.Position,
            "pozycja",
            lp,
            CysatorDisplayText.ForName(position.SourceId),
            CysatorDisplayText.ForSingleLine(catalog),
            CysatorDisplayText.ForName(line?.Name.CurrentRaw ?? position.Name),
            CysatorDisplayText.ForName(line?.Unit.CurrentRaw ?? position.Unit),
            StoredDisplayValue.FromRaw(quantity),
            StoredDisplayValue.Empty,
            StoredDisplayValue.FromRaw(line?.UnitPrice.CurrentRaw ?? position.UnitPriceRaw),
            PreferSession(cells.Labor, StoredDisplayValue.FromSlot(position.Kj, 0)),
            PreferSession(cells.Material, StoredDisplayValue.FromSlot(position.Kj, 1)),
            PreferSession(cells.Equipment, StoredDisplayValue.FromSlot(position.Kj, 2)),
            positionValue,
            JoinTooltip(
                CysatorDisplayText.ForTooltip(position.Name),
                JoinTooltip(
                    "id pliku: " + CysatorDisplayText.ForName(position.SourceId),
                    JoinTooltip(
                        positionValue.Text == "—" ? "brak wartości w pliku" : itemValue.Note,
                        JoinTooltip(
                            string.IsNullOrWhiteSpace(position.CjwRaw)
                                ? cells.Tooltip
                                : JoinTooltip("cena własna (cjw) — wartość = ob×cj", cells.Tooltip),
                            JoinTooltip(
                                StoredPreviewTooltip.FormatFields(
                                    ("kj", position.Kj.Status),
                                    ("wn", position.Wn.Status),
                                    ("pd", position.CatalogBasis.Status)),
                                FormatRetainedPositionFields(position)))))),
            indent,
            children,
            line?.LineId,
            line is not null,
            line?.Name.IsDirty ?? false,
            line?.Unit.IsDirty ?? false,
            line?.Quantity.IsDirty ?? false,
            line?.Name.SourceRaw,
            line?.Unit.SourceRaw,
            line?.Quantity.SourceRaw,
            null,
            line?.Quantity.CurrentRaw,
            cells.Calculated,
            cells.Difference,
            cells.HasDifference,
            (scope.Session?.IsStale ?? false) && cells.Calculated.Text.Length > 0,
            cells.Tooltip,
            PreferSession(cells.Kp, StoredDisplayValue.From(CysatorStoredPreviewRules.ResolvePositionOverhead(position, 0))),
            PreferSession(cells.Z, StoredDisplayValue.From(CysatorStoredPreviewRules.ResolvePositionOverhead(position, 1))),
            cells.Labor,
            cells.Material,
            cells.Equipment,
            cells.Kp,
            cells.Z,
            cells.Cj,
            line?.UnitPrice.IsDirty ?? false,
            line?.UnitPrice.SourceRaw,
            null,
            line?.UnitPrice.CurrentRaw);
    }

    /// <summary>
    /// Resolves session cells in one of three ways. With no session line, all cells are empty. A
    /// refused line shows dashes and the formatted reason. A calculated line shows its netto and,
    /// when the stored value parses, the difference.
    /// </summary>
    private static SessionCells ResolveSessionCells(
        StoredSessionOverlay? session,
        Guid? lineId,
        StoredDisplayValue stored)
    {
        if (session is null || !session.TryLine(lineId, out var line))
            return EmptySessionCells();

        // Refused lines get dash texts but empty L2 cells, so PreferSession keeps the file values
        // for R, M, S, Kp and Z.
        if (line.IsRefused)
        {
            var reason = Cysator.Reporting.SessionReportComposer.FormatReason(line.RefusalReason ?? string.Empty);
            return new SessionCells(
                new StoredDisplayValue("—", false, false),
                new StoredDisplayValue("—", false, false),
                HasDifference: false,
                reason,
                StoredDisplayValue.Empty, StoredDisplayValue.Empty, StoredDisplayValue.Empty,
                StoredDisplayValue.Empty, StoredDisplayValue.Empty, StoredDisplayValue.Empty);
        }

        // A null netto is shown as 0 in the calculated cell, but no difference is computed from
        // it.
        var netto = StoredSessionOverlay.LineNetto(line);
        var calculated = new StoredDisplayValue(CysatorPolishNumberFormat.Format(netto ?? 0m), false, false);

        var l2Cells = L2Cells(session, line);
        var sessionSource = session.DisplayCaption +
                            " Różnica = netto sesji (bez VAT) − zapisana wartość pozycji (wa albo ob×cj).";
        // The stored display text is parsed again here. A "—" or empty text fails, which gives a
        // "—" difference and the note "brak wartości w pliku".
        if (CysatorStoredPreviewRules.TryDisplayNumber(new CysatorStoredNumberField(stored.Text, null, CysatorStoredParseStatus.Unparsed), out var storedNumber)
            && netto is { } net)
        {
            // For example, a netto of 1250.40 against a stored 1250.00 gives 0.40 before
            // RoundMoney, and HasDifference is true because the result is non-zero.
            var diff = Cysator.Calculation.CysatorNumericContract.RoundMoney(net - storedNumber);
            return new SessionCells(
                calculated,
                new StoredDisplayValue(CysatorPolishNumberFormat.Format(diff), false, false),
                HasDifference: diff != 0m,
                sessionSource + l2Cells.Suffix,
                l2Cells.Labor, l2Cells.Material, l2Cells.Equipment, l2Cells.Kp, l2Cells.Z, l2Cells.Cj);
        }

        return new SessionCells(
            calculated,
            new StoredDisplayValue("—", false, false),
            HasDifference: false,
            "brak wartości w pliku" + l2Cells.Suffix,
            l2Cells.Labor, l2Cells.Material, l2Cells.Equipment, l2Cells.Kp, l2Cells.Z, l2Cells.Cj);
    }

    /// <summary>Session L2 rates win when present; legacy numeric L1 sessions keep the stored read model.</summary>
    private static StoredDisplayValue PreferSession(StoredDisplayValue session, StoredDisplayValue fromFile)
    {
        // Session text that is empty or "—" falls back to the file value, so only real session
        // numbers replace stored ones.
        if (session.Text.Length == 0 || session.Text == "—")
            return fromFile;
        return session;
    }

    /// <summary>
    /// The all-empty result used when there is no session or no matching session line.
    /// </summary>
    private static SessionCells EmptySessionCells() => new(
        StoredDisplayValue.Empty, StoredDisplayValue.Empty, false, string.Empty,
        StoredDisplayValue.Empty, StoredDisplayValue.Empty, StoredDisplayValue.Empty,
        StoredDisplayValue.Empty, StoredDisplayValue.Empty, StoredDisplayValue.Empty);

    /// <summary>
    /// Holds per-line session output: the calculated netto, the difference, the tooltip, and the L2
    /// rate cells for R, M, S, Kp, Z and cj.
    /// </summary>
    private readonly record struct SessionCells(
        StoredDisplayValue Calculated,
        StoredDisplayValue Difference,
        bool HasDifference,
        string Tooltip,
        StoredDisplayValue Labor,
        StoredDisplayValue Material,
        StoredDisplayValue Equipment,
        StoredDisplayValue Kp,
        StoredDisplayValue Z,
        StoredDisplayValue Cj);

    /// <summary>
    /// Returns all-empty cells and an empty suffix unless the session is L2. Otherwise it returns a
    /// money cell for each rate (empty when the rate is null) and a tooltip suffix.
    /// </summary>
    private static (StoredDisplayValue Labor, StoredDisplayValue Material, StoredDisplayValue Equipment,
        StoredDisplayValue Kp, StoredDisplayValue Z, StoredDisplayValue Cj, string Suffix) L2Cells(
        StoredSessionOverlay session,
        Cysator.Calculation.LineCalculation line)
    {
        static StoredDisplayValue Money(decimal? value) =>
            value is { } d ? new StoredDisplayValue(CysatorPolishNumberFormat.Format(d), false, false) : StoredDisplayValue.Empty;

        if (!session.IsL2)
            return (StoredDisplayValue.Empty, StoredDisplayValue.Empty, StoredDisplayValue.Empty,
                StoredDisplayValue.Empty, StoredDisplayValue.Empty, StoredDisplayValue.Empty, string.Empty);

        // The suffix starts with a space so it can be appended directly. Null rates print as 0
        // here, even though their cells stay empty.
        var suffix = " L2 R " + CysatorPolishNumberFormat.Format(line.Rj ?? 0m) +
                     " M " + CysatorPolishNumberFormat.Format(line.Mj ?? 0m) +
                     " S " + CysatorPolishNumberFormat.Format(line.Sj ?? 0m) +
                     " Kpj " + CysatorPolishNumberFormat.Format(line.Kpj ?? 0m) +
                     " Zj " + CysatorPolishNumberFormat.Format(line.Zj ?? 0m) +
                     " cj " + CysatorPolishNumberFormat.Format(line.ComputedUnitPrice ?? 0m);
        return (
            Money(line.Rj), Money(line.Mj), Money(line.Sj),
            Money(line.Kpj), Money(line.Zj), Money(line.ComputedUnitPrice), suffix);
    }

    /// <summary>
    /// Returns null for measurements without content, and PositionRow skips them.
    /// </summary>
    private static StoredEstimateGridRow? MeasurementRow(
        CysatorReadonlyMeasurement measurement,
        int indent)
    {
        ReadMeasurementDisplay(measurement, out var description, out var quantity, out var tooltip);
        if (!HasMeasurementContent(description, measurement))
            return null;

        // The unit comes from the first non-empty "jm" entry, or stays empty.
        var unit = CysatorDisplayText.ForName(MeasurementEntry(measurement, "jm"));
        // The "wyrażenie" tooltip status is Absent when ExpressionRaw is null, and
        // NonNumericExpression otherwise, whatever the raw text is.
        return new StoredEstimateGridRow(
            StoredEstimateRowKind.Measurement,
            "przedmiar",
            string.Empty,
            string.Empty,
            string.Empty,
            description,
            unit,
            quantity,
            StoredDisplayValue.Empty,
            StoredDisplayValue.Empty,
            StoredDisplayValue.Empty,
            StoredDisplayValue.Empty,
            StoredDisplayValue.Empty,
            StoredDisplayValue.Empty,
            JoinTooltip(
                tooltip,
                StoredPreviewTooltip.FormatField(
                    "wyrażenie",
                    measurement.ExpressionRaw is null ? CysatorStoredParseStatus.Absent : CysatorStoredParseStatus.NonNumericExpression)),
            indent);
    }

    /// <summary>
    /// Builds one resource row. Its kind letter picks the style and the single R, M or S column
    /// that gets the amount. Auxiliary-percentage inputs work out their amount from the material
    /// base.
    /// </summary>
    private static StoredEstimateGridRow ResourceRow(
        CysatorReadonlyResourceInput input,
        int indent,
        decimal materialBase,
        ProjectScope scope)
    {
        // An auxiliary-percentage input with no R/M/S kind is treated as material.
        var kind = CysatorStoredPreviewRules.RmsType(input.ResolvedType);
        var auxPercent = CysatorStoredPreviewRules.TryAuxiliaryMaterialPercent(input, out var percentValue);
        if (auxPercent && string.IsNullOrEmpty(kind))
            kind = "M";
        // This match is case-sensitive, so a kind such as "r" gets the plain "rms" style. The
        // column helpers below ignore case.
        var styleClass = kind switch
        {
            "R" => "rms-r",
            "M" => "rms-m",
            "S" => "rms-s",
            _ => "rms",
        };
        var quantity = StoredDisplayValue.From(input.Quantity);
        var amount = CysatorStoredPreviewRules.ResolveResourceAmount(input);
        var amountDisplay = StoredDisplayValue.From(amount.Field);
        // The percentage amount is computed only when the stored amount shows no text. For
        // example, a base of 333.33 at 1.5 % gives 4.99995, which rounds away from zero to 5.00.
        if (auxPercent && amountDisplay.Text.Length == 0)
        {
            var computed = decimal.Round(
                materialBase * percentValue / 100m,
                2,
                MidpointRounding.AwayFromZero);
            amountDisplay = new StoredDisplayValue(CysatorPolishNumberFormat.Format(computed), false, false);
        }

        // Only the column matching the kind gets the amount, and an unknown kind leaves all three
        // columns empty.
        StoredDisplayValue ToLabor() => string.Equals(kind, "R", StringComparison.OrdinalIgnoreCase) ? amountDisplay : StoredDisplayValue.Empty;
        StoredDisplayValue ToMaterial() => string.Equals(kind, "M", StringComparison.OrdinalIgnoreCase) ? amountDisplay : StoredDisplayValue.Empty;
        StoredDisplayValue ToEquipment() => string.Equals(kind, "S", StringComparison.OrdinalIgnoreCase) ? amountDisplay : StoredDisplayValue.Empty;
        var labor = ToLabor();
        var material = ToMaterial();
        var equipment = ToEquipment();
        // The item value starts as the resolved price, or empty when there is none.
        var itemValue = input.ResolvedPrice is null
            ? StoredDisplayValue.Empty
            : StoredDisplayValue.From(input.ResolvedPrice);
        /* A session price edit on the resource dictionary entry overrides the stored price. */
        if (input.ResolvedDictionaryIndex is { } dictIndex
            && dictIndex >= 0
            && dictIndex < scope.Dictionary.Count
            && scope.ZestPrices.TryGetValue(scope.Dictionary[dictIndex].SectionIndex, out var zestOverlay)
            && zestOverlay.Length > 0)
        {
            // Applies only when the dictionary index is in range and the edit found through that
            // entry's SectionIndex is non-empty.
            itemValue = StoredDisplayValue.FromRaw(zestOverlay);
        }

        // The norm prefers slot 2 when it has content and otherwise uses slot 0. The tooltip
        // receives the raw text behind the chosen norm.
        var norm = PreferredNorm(input.Nz, out var normTooltip);
        var resourceName = ResourceDescription(input);
        // Auxiliary rows append the percent label to the name. When they have no norm, the percent
        // itself is shown as the norm, for example "2,5%".
        if (auxPercent)
        {
            var percentLabel = CysatorStoredPreviewRules.FormatAuxiliaryPercentLabel(percentValue);
            resourceName = resourceName.Length == 0 ? percentLabel : resourceName + " (" + percentLabel + ")";
            if (norm.Text.Length == 0)
                norm = new StoredDisplayValue(CysatorPolishNumberFormat.Format(percentValue) + "%", false, false);
        }

        // The amount quoted in the tooltip follows the kind. Unknown kinds fall to material text,
        // which is empty for them.
        var paid = kind switch
        {
            "R" => labor.Text,
            "S" => equipment.Text,
            _ => material.Text,
        };
        var amountTooltip = auxPercent
            ? CysatorStoredPreviewRules.FormatAuxiliaryPercentNote(percentValue)
            : StoredPreviewTooltip.FormatResourceValueSource(amount.Note);
        // The expression note appears only on non-auxiliary rows whose norm came from evaluating
        // an expression.
        var expressionNote = !auxPercent && norm.IsExpression
            ? (normTooltip.Length > 0 ? "Wyrażenie: " + normTooltip : "Wyrażenie")
            : string.Empty;
        // Resource rows put the kind letter in the Lp column and have no item total.
        return new StoredEstimateGridRow(
            StoredEstimateRowKind.Resource,
            styleClass,
            kind,
            string.Empty,
            string.Empty,
            resourceName,
            CysatorDisplayText.ForName(input.ResolvedUnit),
            quantity,
            norm,
            itemValue,
            labor,
            material,
            equipment,
            StoredDisplayValue.Empty,
            StoredPreviewTooltip.FormatResource(
                CysatorDisplayText.ForTooltip(input.ResolvedName),
                norm.Text.Length > 0 ? norm.Text : normTooltip,
                itemValue.Text,
                quantity.Text,
                paid,
                amountTooltip,
                expressionNote),
            indent);
    }

    /// <summary>
    /// Works out a measurement's description, quantity and tooltip from its tab-split raw
    /// expression, result field and named entries.
    /// </summary>
    internal static void ReadMeasurementDisplay(
        CysatorReadonlyMeasurement measurement,
        out string description,
        out StoredDisplayValue quantity,
        out string tooltip)
    {
        var parts = SplitTabs(measurement.ExpressionRaw);
        // The expression is the first token with an operator or one that is a whole row reference.
        var expression = parts.FirstOrDefault(LooksLikeExpression);
        string? result = null;
        // ResultRaw, formatted to 2 decimals, is preferred. Failing that, the first parseable
        // token that is neither an expression nor a flag is used.
        if (CysatorPolishNumberFormat.TryFormatRaw(measurement.ResultRaw, 2, out var resultDisplay))
            result = resultDisplay;
        if (result is null)
        {
            foreach (var part in parts)
            {
                if (LooksLikeExpression(part) || IsFlagToken(part))
                    continue;
                if (CysatorPolishNumberFormat.TryFormatRaw(part, 2, out var number))
                {
                    result = number;
                    break;
                }
            }
        }

        // With no expression token, the last non-flag token whose number does not equal the result
        // is taken. For example, with tokens "ściana" and "12" and no ResultRaw, "12" becomes the
        // result and "ściana" the expression.
        if (expression is null)
        {
            for (var i = parts.Count - 1; i >= 0; i--)
            {
                if (IsFlagToken(parts[i]) || LooksLikeExpression(parts[i]))
                    continue;
                if (result is not null
                    && CysatorPolishNumberFormat.TryFormatRaw(parts[i], 2, out var number)
                    && number == result)
                {
                    continue;
                }

                expression = parts[i];
                break;
            }
        }

        if (expression is null && parts.Count == 1 && !IsFlagToken(parts[0]))
            expression = LooksLikeExpression(parts[0]) ? parts[0] : null;

        // The chosen expression is reduced to a single display line before it is compared with the
        // result.
        expression = expression is null ? null : CysatorDisplayText.ForSingleLine(expression);
        var name = CysatorDisplayText.ForSingleLine(MeasurementEntry(measurement, "oon"));
        var type = measurement.IsAdditional ? "Dodatkowy obmiar" : "Przedmiar";
        // Precedence: the name plus "expression = result" when both exist and differ, then
        // "expression = result", then the expression alone, then the type label. So "Ściana A"
        // with "2*3" and result r gives "Ściana A: 2*3 = r".
        if (name.Length > 0)
            description = expression is { Length: > 0 } && result is { Length: > 0 } && expression != result
                ? name + ": " + expression + " = " + result
                : name;
        else if (expression is { Length: > 0 } && result is { Length: > 0 })
            description = expression + " = " + result;
        else if (expression is { Length: > 0 })
            description = expression;
        else
            description = type;
        // When no result is found, the quantity is left empty.
        quantity = result is null ? StoredDisplayValue.Empty : new StoredDisplayValue(result, false, false);
        // The tooltip adds, in order, the raw expression, the ww/il result, each cited row and the
        // "ko" note.
        tooltip = CysatorDisplayText.ForTooltip(measurement.ExpressionRaw);
        if (measurement.ResultRaw is { Length: > 0 })
            tooltip = JoinTooltip(tooltip, "ww/il=" + CysatorDisplayText.ForSingleLine(measurement.ResultRaw));
        foreach (var cited in RowReferences(measurement.ExpressionRaw))
            tooltip = JoinTooltip(tooltip, "odwołanie do wiersza przedmiaru " + cited);
        var note = CysatorDisplayText.ForSingleLine(MeasurementEntry(measurement, "ko"));
        if (note.Length > 0)
            tooltip = JoinTooltip(tooltip, note);
    }

    /// <summary>
    /// Returns the first entry with exactly this key and a non-empty value, and null when there is
    /// none.
    /// </summary>
    private static string? MeasurementEntry(CysatorReadonlyMeasurement measurement, string key)
    {
        foreach (var entry in measurement.Entries)
        {
            if (entry.Key == key && entry.RawValue.Length > 0)
                return entry.RawValue;
        }

        return null;
    }

    /// <summary>
    /// Non-numeric tab fields after the first one, such as cut coefficients like <c>kb=1,07</c>,
    /// kept as notes instead of being shown in the quantity column.
    /// </summary>
    private static string QuantityAnnotation(string raw)
    {
        // Without a tab there is nothing to annotate. The first field is skipped as the quantity
        // itself, and fields that parse as numbers are dropped. For example, "12,5\tkb=1,07"
        // yields "kb=1,07".
        if (string.IsNullOrEmpty(raw) || raw.IndexOf('\t') < 0)
            return string.Empty;
        var notes = new List<string>();
        foreach (var part in raw.Split('\t').Skip(1))
        {
            var trimmed = part.Trim();
            if (trimmed.Length == 0)
                continue;
            if (!CysatorStoredNumberParser.TryParse(trimmed, out _))
                notes.Add(CysatorDisplayText.ForSingleLine(trimmed));
        }

        return string.Join(" ", notes);
    }

    /// <summary>
    /// Decides whether a measurement gets a row: it needs row references or a description that is
    /// not a bare type label.
    /// </summary>
    internal static bool HasMeasurementContent(string description, CysatorReadonlyMeasurement measurement)
    {
        return HasMeasurementExpression(description, measurement);
    }

    /// <summary>
    /// Passes through to the rules layer's RmsType.
    /// </summary>
    internal static string RmsTypeLp(string resolvedType) =>
        CysatorStoredPreviewRules.RmsType(resolvedType);

    /// <summary>
    /// Splits on tabs, trims each field, and drops empty fields. A null or empty input gives no
    /// tokens.
    /// </summary>
    private static IReadOnlyList<string> SplitTabs(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return Array.Empty<string>();
        return raw.Split('\t')
            .Select(part => part.Trim())
            .Where(part => part.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Counts as an expression if it has *, /, +, ( or ), or is a whole row reference. A minus sign
    /// alone does not count.
    /// </summary>
    private static bool LooksLikeExpression(string value) =>
        value.IndexOfAny(['*', '/', '+', '(', ')']) >= 0
        || IsRowReferenceToken(value);

    /// <summary>Row references embedded in measurement formulas, e.g. <c>#p12*1,08</c>.</summary>
    internal static IReadOnlyList<string> RowReferences(string? raw)
    {
        // Returns no references for null or empty text.
        if (string.IsNullOrEmpty(raw))
            return Array.Empty<string>();

        var references = new List<string>();
        // The loop stops one character early because each match needs the character after '#'.
        for (var i = 0; i < raw.Length - 1; i++)
        {
            if (raw[i] != '#'
                || (raw[i + 1] != 'p' && raw[i + 1] != 'P'))
            {
                continue;
            }

            // The digits after "#p" or "#P" are collected. A "#p" with no digits is skipped. For
            // example, "#p12*1,08+#P3" gives "p12" and "p3", always with a lower-case p.
            var digitsStart = i + 2;
            var digitsEnd = digitsStart;
            while (digitsEnd < raw.Length && raw[digitsEnd] is >= '0' and <= '9')
                digitsEnd++;
            if (digitsEnd == digitsStart)
                continue;

            references.Add("p" + raw[digitsStart..digitsEnd]);
            // Moves past the digits, and the loop's i++ then lands on the first character after
            // them.
            i = digitsEnd - 1;
        }

        return references;
    }

    /// <summary>
    /// The whole token must be '#', then p or P, then at least one digit. "#p12*2" fails here but
    /// still counts as an expression through '*'.
    /// </summary>
    private static bool IsRowReferenceToken(string value)
    {
        if (value.Length < 3
            || value[0] != '#'
            || (value[1] != 'p' && value[1] != 'P'))
        {
            return false;
        }

        for (var i = 2; i < value.Length; i++)
        {
            if (value[i] is < '0' or > '9')
                return false;
        }

        return true;
    }

    /// <summary>
    /// Only these exact strings count as flags, so "2" or "1,000" are treated as ordinary tokens.
    /// </summary>
    private static bool IsFlagToken(string value) =>
        value is "0,0" or "0.0" or "1,0" or "1.0"
            or "0,00" or "0.00" or "1,00" or "1.00"
            or "0" or "1";

    /// <summary>
    /// Uses the resolved name when it is non-empty, and otherwise the section name.
    /// </summary>
    private static string ResourceDescription(CysatorReadonlyResourceInput input)
    {
        var resolvedName = CysatorDisplayText.ForName(input.ResolvedName);
        if (resolvedName.Length > 0)
            return resolvedName;
        return CysatorDisplayText.ForName(input.SectionName);
    }

    /// <summary>
    /// Slot 2 is used when it has stored content, and otherwise slot 0. TryNormSlot overwrites the
    /// tooltip set here.
    /// </summary>
    private static StoredDisplayValue PreferredNorm(CysatorStoredNumberVector nz, out string rawTooltip)
    {
        rawTooltip = CysatorDisplayText.ForSingleLine(nz.Tab.Raw);
        if (nz.Numbers.Count > 2 && HasStoredContent(nz.Numbers[2]))
            return TryNormSlot(nz, 2, out rawTooltip);

        return TryNormSlot(nz, 0, out rawTooltip);
    }

    /// <summary>
    /// Tries a numeric value to 4 decimals first. Failing that, it evaluates the slot's raw text as
    /// arithmetic, marks the value as an expression and uses the slot's raw text as the tooltip.
    /// When both fail the norm is empty.
    /// </summary>
    private static StoredDisplayValue TryNormSlot(CysatorStoredNumberVector nz, int index, out string rawTooltip)
    {
        rawTooltip = CysatorDisplayText.ForSingleLine(nz.Tab.Raw);
        if (TryNumericSlot(nz, index, 4, out var numeric))
            return numeric;

        if (index >= 0
            && index < nz.Numbers.Count
            && CysatorSafeArithmeticExpression.TryEvaluate(nz.Numbers[index].Raw, out var computed))
        {
            rawTooltip = CysatorDisplayText.ForSingleLine(nz.Numbers[index].Raw);
            return StoredDisplayValue.FromExpression(
                CysatorPolishNumberFormat.Format(computed, 4));
        }

        return StoredDisplayValue.Empty;
    }

    /// <summary>
    /// A field has content when its status is neither Absent nor Missing and its raw text is not
    /// blank.
    /// </summary>
    private static bool HasStoredContent(CysatorStoredNumberField field)
    {
        return field.Status is not CysatorStoredParseStatus.Absent
            and not CysatorStoredParseStatus.Missing
            && !string.IsNullOrWhiteSpace(field.Raw);
    }

    /// <summary>
    /// Formats a vector slot to a display value with the given number of decimals. Slots out of
    /// range give false and an empty value.
    /// </summary>
    private static bool TryNumericSlot(
        CysatorStoredNumberVector vector,
        int index,
        int decimals,
        out StoredDisplayValue value)
    {
        value = StoredDisplayValue.Empty;
        if (index < 0 || index >= vector.Numbers.Count)
            return false;

        var field = vector.Numbers[index];
        // A field marked NonNumericExpression that still carries a parsed value is shown using
        // that value.
        if (field.Status == CysatorStoredParseStatus.NonNumericExpression && field.Value is { } parsed)
        {
            value = new StoredDisplayValue(CysatorPolishNumberFormat.Format(parsed, decimals), false, false);
            return true;
        }

        if (CysatorPolishNumberFormat.TryFormatRaw(field.Raw, decimals, out var raw))
        {
            value = new StoredDisplayValue(raw, false, false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns "—" when the resolved item value is Absent or Missing. Callers compare against that
    /// text, so it must match their checks.
    /// </summary>
    private static StoredDisplayValue PositionValue(CysatorReadonlyPosition position)
    {
        var itemValue = CysatorStoredPreviewRules.ResolvePositionItemValue(position);
        return itemValue.Field.Status is CysatorStoredParseStatus.Absent or CysatorStoredParseStatus.Missing
            ? new StoredDisplayValue("—", false, false)
            : StoredDisplayValue.From(itemValue.Field);
    }

    /// <summary>
    /// Indexes that are out of range return a Missing field instead of throwing.
    /// </summary>
    private static CysatorStoredNumberField SlotField(CysatorStoredNumberVector vector, int index)
    {
        if (index < 0 || index >= vector.Numbers.Count)
            return CysatorStoredNumberField.Missing();
        return vector.Numbers[index];
    }

    /// <summary>
    /// Returns the basis label and a flag line where tabs become spaces, such as "flagi: 1 0 1".
    /// Empty input returns two empty strings.
    /// </summary>
    internal static (string Basis, string FlagLine) MapOverheadBasis(string? raw)
    {
        var flagLine = string.IsNullOrEmpty(raw)
            ? string.Empty
            : "flagi: " + raw.Replace('\t', ' ');
        if (string.IsNullOrEmpty(raw))
            return (string.Empty, string.Empty);

        return (CysatorStoredPreviewRules.MapOverheadBasisLabel(raw), flagLine);
    }

    /// <summary>
    /// Row references alone are enough. Otherwise the description must be non-empty and not just
    /// "Przedmiar" or "Dodatkowy obmiar".
    /// </summary>
    private static bool HasMeasurementExpression(string description, CysatorReadonlyMeasurement measurement)
    {
        return RowReferences(measurement.ExpressionRaw).Count > 0
               || (description.Length > 0
                   && description is not ("Przedmiar" or "Dodatkowy obmiar"));
    }

    /// <summary>
    /// A known amount is returned with no tooltip. The rules layer's "—" becomes the placeholder
    /// plus its tooltip.
    /// </summary>
    internal static (string Amount, string Tooltip) ResolveOverheadAmount(
        CysatorReadonlyEstimate estimate,
        CysatorReadonlyOverhead overhead)
    {
        var known = CysatorStoredPreviewRules.ResolveOverheadAmount(estimate, overhead);
        if (known != "—")
            return (known, string.Empty);

        return (MissingOverheadAmount, MissingOverheadAmountTooltip);
    }

    /// <summary>
    /// Negative ranks from the rules layer are mapped to 3.
    /// </summary>
    private static int RankOverhead(string? abbreviation)
    {
        var rank = CysatorStoredPreviewRules.OverheadRank(abbreviation);
        return rank < 0 ? 3 : rank;
    }

    /// <summary>
    /// Joins two tooltip parts with "\n" and drops whichever part is empty, so nested calls never
    /// leave blank lines.
    /// </summary>
    private static string JoinTooltip(string decoded, string status)
    {
        if (decoded.Length == 0)
            return status;
        if (status.Length == 0)
            return decoded;
        return decoded + "\n" + status;
    }

    /// <summary>
    /// Read-only per-call state that Project creates once and passes through all element and
    /// position recursion.
    /// </summary>
    private sealed class ProjectScope(
        IReadOnlyDictionary<int, WorkingLine> lines,
        StoredSessionOverlay? session,
        IReadOnlyList<CysatorReadonlyResourceDictionaryEntry> dictionary,
        IDictionary<int, string> zestPrices)
    {
        public IReadOnlyDictionary<int, WorkingLine> Lines { get; } = lines;

        public StoredSessionOverlay? Session { get; } = session;

        public IReadOnlyList<CysatorReadonlyResourceDictionaryEntry> Dictionary { get; } = dictionary;

        public IDictionary<int, string> ZestPrices { get; } = zestPrices;
    }
}
