/*
 * Builds a printable report of an estimate's values exactly as stored in the file, with no
 * recalculation. Compose walks the element tree depth-first and then the orphan positions. It uses
 * one numbering object for the whole walk, so the order of calls fixes every lp label.
 * Working-copy lines are matched to positions by section index and override the name, unit and
 * quantity cells. An optional session overlay adds session netto and difference cells. Overheads,
 * multipliers, the resource dictionary and the net/VAT/gross summary are built separately from the
 * same estimate. ComposeSummary returns only that summary, without building rows.
 */
using Cysator.Calculation;
using Cysator.Domain;

namespace Cysator.Reporting.Stored;

/// <summary>
/// Raport wartości kosztorysu w porządku kolejności — źródłowe liczby z pliku, bez przeliczenia.
/// </summary>
public static class StoredValueReportComposer
{
    /// <summary>
    /// Caption used when no session overlay is given.
    /// </summary>
    public const string Disclaimer = "wartości z pliku — bez przeliczenia";
    /// <summary>
    /// Placeholder text for an amount that cannot be shown. It is compared against resolved
    /// overhead amounts before parsing, and PositionValue also uses it for unusable stored values.
    /// </summary>
    public const string MissingOverheadAmount = "—";

    /// <summary>
    /// Builds the same element roots as Compose, so the summary matches the one embedded in a full
    /// report.
    /// </summary>
    public static StoredValueReportSummary ComposeSummary(CysatorReadonlyEstimate estimate)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        var roots = CysatorReadonlyElementGroups.Build(estimate.Elements);
        return Summary(estimate, roots);
    }

    public static StoredValueReportDocument Compose(StoredValueReportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Estimate);
        var estimate = request.Estimate;
        var working = IndexWorking(request.Working);
        // An empty title from the observation falls back to the first element with a non-empty
        // display name; if none has one, the title stays empty.
        var (title, description) = StoredValueReportTitle.Read(request.Observation);
        if (title.Length == 0)
        {
            title = FirstElementName(estimate);
        }

        var roots = CysatorReadonlyElementGroups.Build(estimate.Elements);
        // A single numbering instance is shared by the tree walk and the orphan loop, so orphan
        // numbers continue the same sequence state after all elements.
        var numbering = new CysatorStoredPreviewNumbering();
        var rows = new List<StoredValueReportRow>();
        var dzialTotals = new List<StoredValueReportDzialTotal>();

        foreach (var root in roots)
        {
            // Roots start with no parent lp and outline 0. Each nested level adds 1 to the
            // outline.
            AppendNode(root, numbering, parentLp: null, outline: 0, request.IncludeResourceDetails, working, request.Session, rows, dzialTotals);
        }

        // Orphan positions come after the whole tree at outline 0. Their resources, when included,
        // go at outline 1.
        foreach (var orphan in estimate.OrphanPositions)
        {
            rows.Add(PositionRow(orphan, numbering.NextOrphanPozycja(), outline: 0, working, request.Session));
            if (request.IncludeResourceDetails)
            {
                AppendResources(orphan, outline: 1, rows);
            }
        }

        return new StoredValueReportDocument(
            request.ProductName,
            title,
            description,
            string.IsNullOrWhiteSpace(request.FileName) ? string.Empty : request.FileName.Trim(),
            request.PrintedAt,
            request.Session is null ? Disclaimer : request.Session.DisplayCaption,
            rows,
            Overheads(estimate),
            dzialTotals,
            MultipliersOnce(estimate),
            Summary(estimate, roots),
            Dictionary(estimate),
            request.Session,
            ReportLicenseMark.Line(request.LicenseNumber));
    }

    /// <summary>
    /// Depth-first emit: element row and its dzial total first, then all child elements
    /// (recursively), then this element's own positions with their resources, and the subtotal
    /// last. For a root with one child holding one position, the rows are root element, child
    /// element, child position, child subtotal, root subtotal. Positions sit at outline+1,
    /// resources at outline+2, and the subtotal returns to the element's own outline.
    /// </summary>
    private static void AppendNode(
        CysatorReadonlyElementNode node,
        CysatorStoredPreviewNumbering numbering,
        string? parentLp,
        int outline,
        bool includeResources,
        IReadOnlyDictionary<int, WorkingLine> working,
        StoredSessionOverlay? session,
        List<StoredValueReportRow> rows,
        List<StoredValueReportDzialTotal> dzialTotals)
    {
        var element = node.Element;
        // Root elements take the next root number; nested ones are numbered under their parent's
        // lp. Child elements are numbered before this element's positions, because the recursion
        // runs first.
        var lp = parentLp is null ? numbering.NextRootDzial() : numbering.NextChildDzial(parentLp);
        rows.Add(ElementRow(element, lp, outline));
        dzialTotals.Add(DzialTotal(lp, element));

        foreach (var child in node.Children)
        {
            AppendNode(child, numbering, lp, outline + 1, includeResources, working, session, rows, dzialTotals);
        }

        foreach (var position in element.Positions)
        {
            rows.Add(PositionRow(position, numbering.NextPozycja(lp), outline + 1, working, session));
            if (includeResources)
            {
                AppendResources(position, outline + 2, rows);
            }
        }

        rows.Add(SubtotalRow(element, outline));
    }

    /// <summary>
    /// The material base is computed once from all of the position's inputs. Every
    /// auxiliary-percent resource row of that position then uses the same base.
    /// </summary>
    private static void AppendResources(CysatorReadonlyPosition position, int outline, List<StoredValueReportRow> rows)
    {
        var materialBase = CysatorStoredPreviewRules.MaterialAmountBase(position.ResourceInputs);
        foreach (var input in position.ResourceInputs)
        {
            rows.Add(ResourceRow(input, outline, materialBase));
        }
    }

    /// <summary>
    /// Maps working lines by SourceSectionIndex. If two lines share an index, the later one wins. A
    /// null working estimate gives an empty map, so every position keeps its source values.
    /// </summary>
    private static IReadOnlyDictionary<int, WorkingLine> IndexWorking(WorkingEstimate? working)
    {
        if (working is null)
        {
            return new Dictionary<int, WorkingLine>();
        }
        var dictionary = new Dictionary<int, WorkingLine>(working.Lines.Count);
        foreach (var line in working.Lines)
        {
            dictionary[line.SourceSectionIndex] = line;
        }

        return dictionary;
    }

    private static string FirstElementName(CysatorReadonlyEstimate estimate)
    {
        foreach (var element in estimate.Elements)
        {
            var name = CysatorDisplayText.ForName(element.Name ?? element.SectionName);
            if (name.Length > 0)
            {
                return name;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Element rows leave the name-adjacent unit, quantity and price cells empty. They fill the
    /// three Kn slots, the resolved item value and overheads 0 and 1. Both session cells are null.
    /// </summary>
    private static StoredValueReportRow ElementRow(CysatorReadonlyElement element, string lp, int outline) =>
        new(
            StoredValueReportRowKind.Element,
            outline,
            lp,
            CysatorDisplayText.ForName(element.SourceId),
            string.Empty,
            TextCell(CysatorDisplayText.ForName(element.Name ?? element.SectionName)),
            StoredValueReportCell.Empty,
            StoredValueReportCell.Empty,
            StoredValueReportCell.Empty,
            NumberCell(SlotField(element.Kn, 0)),
            NumberCell(SlotField(element.Kn, 1)),
            NumberCell(SlotField(element.Kn, 2)),
            NumberCell(CysatorStoredPreviewRules.ResolveElementItemValue(element).Field),
            null,
            null,
            NumberCell(CysatorStoredPreviewRules.ResolveElementOverhead(element, 0)),
            NumberCell(CysatorStoredPreviewRules.ResolveElementOverhead(element, 1)));

    private static StoredValueReportRow PositionRow(
        CysatorReadonlyPosition position,
        string lp,
        int outline,
        IReadOnlyDictionary<int, WorkingLine> working,
        StoredSessionOverlay? session)
    {
        // A missing working line leaves line null, and the overlay helpers then fall back to the
        // stored name, unit and quantity.
        working.TryGetValue(position.SectionIndex, out var line);
        var storedValue = PositionValue(position);
        // The stored value cell is passed in so the session difference can be taken against the
        // same number shown in the row.
        var overlayCells = SessionCells(session, line?.LineId, storedValue);
        var sessionNetto = overlayCells.Netto;
        var sessionDifference = overlayCells.Difference;
        return new StoredValueReportRow(
            StoredValueReportRowKind.Position,
            outline,
            lp,
            CysatorDisplayText.ForName(position.SourceId),
            Catalog(position),
            OverlayName(line, position.Name),
            OverlayUnit(line, position.Unit),
            OverlayQuantity(line, position.QuantityRaw),
            FromRaw(position.UnitPriceRaw),
            NumberCell(SlotField(position.Kj, 0)),
            NumberCell(SlotField(position.Kj, 1)),
            NumberCell(SlotField(position.Kj, 2)),
            storedValue,
            sessionNetto,
            sessionDifference,
            NumberCell(CysatorStoredPreviewRules.ResolvePositionOverhead(position, 0)),
            NumberCell(CysatorStoredPreviewRules.ResolvePositionOverhead(position, 1)));
    }

    /// <summary>
    /// Returns empty cells when there is no session or the line is not found. A refused calculation
    /// gets "—" in both cells, with the formatted reason as the note.
    /// </summary>
    private static (StoredValueReportCell Netto, StoredValueReportCell Difference) SessionCells(
        StoredSessionOverlay? session,
        Guid? lineId,
        StoredValueReportCell stored)
    {
        if (session is null || !session.TryLine(lineId, out var calculation))
        {
            return (StoredValueReportCell.Empty, StoredValueReportCell.Empty);
        }

        if (calculation.IsRefused)
        {
            var reason = SessionReportComposer.FormatReason(calculation.RefusalReason ?? string.Empty);
            return (
                new StoredValueReportCell("—", null, false, reason),
                new StoredValueReportCell("—", null, false, reason));
        }

        var net = StoredSessionOverlay.LineNetto(calculation);
        // A null session netto still shows formatted 0 text, but the cell's number stays null.
        // That keeps the difference branch below from running.
        var netCell = new StoredValueReportCell(CysatorPolishNumberFormat.Format(net ?? 0m), net, false, session.DisplayCaption);

        var storedNumeric = stored.Number;
        // A difference needs both numbers. For example, session netto 1200.50 and stored 1180.25
        // give 20.25 after money rounding. A stored "—" cell has a null number and gets the "brak
        // wartości w pliku" note instead.
        if (storedNumeric is { } storedValue && net is { } netto)
        {
            var difference = CysatorNumericContract.RoundMoney(netto - storedValue);
            var differenceCell = new StoredValueReportCell(
                CysatorPolishNumberFormat.Format(difference),
                difference,
                false,
                "Różnica = netto sesji (bez VAT) − zapisana wartość pozycji (wa albo ob×cj).");
            return (netCell, differenceCell);
        }

        return (
            netCell,
            new StoredValueReportCell("—", null, false, "brak wartości w pliku"));
    }

    private static StoredValueReportRow ResourceRow(
        CysatorReadonlyResourceInput input,
        int outline,
        decimal materialBase)
    {
        var type = CysatorStoredPreviewRules.RmsType(input.ResolvedType);
        var isAuxiliaryPercent = CysatorStoredPreviewRules.TryAuxiliaryMaterialPercent(input, out var percent);
        // An auxiliary material percent with no resolved type is treated as material, so its
        // amount lands in the material column.
        if (isAuxiliaryPercent && type.Length == 0)
        {
            type = "M";
        }

        var quantity = NumberCell(input.Quantity);
        var source = CysatorStoredPreviewRules.ResolveResourceAmount(input);
        var auxiliaryNote = isAuxiliaryPercent
            ? CysatorStoredPreviewRules.FormatAuxiliaryPercentNote(percent)
            : source.Note;
        var amount = NumberCell(source.Field, auxiliaryNote);
        // A stored amount wins. Only when it renders empty is the amount computed from the
        // position's material base. For example, base 333.33 at 1.5% gives 4.99995, which rounds
        // to 5.00 with midpoint away from zero.
        if (isAuxiliaryPercent && amount.Text.Length == 0)
        {
            var computed = decimal.Round(materialBase * percent / 100m, 2, MidpointRounding.AwayFromZero);
            amount = new StoredValueReportCell(CysatorPolishNumberFormat.Format(computed), computed, false, auxiliaryNote);
        }

        // The amount goes into exactly one of the R, M or S columns. Any other type string leaves
        // all three empty.
        var labor = type == "R" ? amount : StoredValueReportCell.Empty;
        var material = type == "M" ? amount : StoredValueReportCell.Empty;
        var equipment = type == "S" ? amount : StoredValueReportCell.Empty;
        var price = input.ResolvedPrice is null ? StoredValueReportCell.Empty : NumberCell(input.ResolvedPrice);
        var rmsName = CysatorDisplayText.ForName(input.ResolvedName);
        // Falls back to the section name when the resolved name renders empty.
        if (rmsName.Length == 0)
        {
            rmsName = CysatorDisplayText.ForName(input.SectionName);
        }

        if (isAuxiliaryPercent)
        {
            var label = CysatorStoredPreviewRules.FormatAuxiliaryPercentLabel(percent);
            // For auxiliary percentages, the percent label is appended in parentheses, or stands
            // alone when there is no name.
            rmsName = rmsName.Length == 0 ? label : $"{rmsName} ({label})";
        }

        // The type string is placed in the lp column. The item value and both overhead cells stay
        // empty for resources.
        return new StoredValueReportRow(
            StoredValueReportRowKind.Resource,
            outline,
            type,
            string.Empty,
            string.Empty,
            TextCell(rmsName),
            TextCell(CysatorDisplayText.ForName(input.ResolvedUnit)),
            quantity,
            price,
            labor,
            material,
            equipment,
            StoredValueReportCell.Empty,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Repeats the element's Kn slots, item value and overheads at the element's own outline. It
    /// closes the block opened by ElementRow after all nested rows.
    /// </summary>
    private static StoredValueReportRow SubtotalRow(CysatorReadonlyElement element, int outline)
    {
        var name = CysatorDisplayText.ForName(element.Name ?? element.SectionName);
        var label = $"Razem dział (z pliku): {name}";
        return new StoredValueReportRow(
            StoredValueReportRowKind.Subtotal,
            outline,
            string.Empty,
            string.Empty,
            string.Empty,
            TextCell(label),
            StoredValueReportCell.Empty,
            StoredValueReportCell.Empty,
            StoredValueReportCell.Empty,
            NumberCell(SlotField(element.Kn, 0)),
            NumberCell(SlotField(element.Kn, 1)),
            NumberCell(SlotField(element.Kn, 2)),
            NumberCell(CysatorStoredPreviewRules.ResolveElementItemValue(element).Field),
            null,
            null,
            NumberCell(CysatorStoredPreviewRules.ResolveElementOverhead(element, 0)),
            NumberCell(CysatorStoredPreviewRules.ResolveElementOverhead(element, 1)));
    }

    /// <summary>
    /// The name fallback here also tries SourceId before SectionName, unlike the element and
    /// subtotal rows. The argument order also differs: overhead 0 comes before the item value and
    /// overhead 1 after it.
    /// </summary>
    private static StoredValueReportDzialTotal DzialTotal(string lp, CysatorReadonlyElement element) =>
        new(
            lp,
            CysatorDisplayText.ForName(element.Name ?? element.SourceId ?? element.SectionName),
            NumberCell(SlotField(element.Kn, 0)),
            NumberCell(SlotField(element.Kn, 1)),
            NumberCell(SlotField(element.Kn, 2)),
            NumberCell(CysatorStoredPreviewRules.ResolveElementOverhead(element, 0)),
            NumberCell(CysatorStoredPreviewRules.ResolveElementItemValue(element).Field),
            NumberCell(CysatorStoredPreviewRules.ResolveElementOverhead(element, 1)));

    private static IReadOnlyList<StoredValueReportOverhead> Overheads(CysatorReadonlyEstimate estimate)
    {
        // OrderBy is stable, so overheads with equal rank keep their file order. Unknown
        // abbreviations share rank 3.
        var overheads = estimate.Overheads
            .OrderBy(o => RankOverhead(o.Abbreviation))
            .Select(o =>
            {
                var raw = CysatorStoredPreviewRules.ResolveOverheadAmount(estimate, o);
                decimal? amount = null;
                // The first attempt strips ordinary and non-breaking spaces and uses the
                // stored-number parser.
                if (raw != MissingOverheadAmount &&
                    CysatorStoredNumberParser.TryParse(raw.Replace(" ", string.Empty).Replace("\u00A0", " ").Replace(" ", string.Empty), out var parsed))
                {
                    amount = parsed;
                }

                // The second attempt uses invariant parsing with the comma turned into a dot, and
                // it overrides the first when it succeeds. "1 234,56" becomes "1234.56" and yields
                // 1234.56. If both attempts fail, the amount stays null but the raw text is still
                // shown.
                if (raw != MissingOverheadAmount &&
                    decimal.TryParse(raw.Replace(" ", string.Empty).Replace(",", "."), System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var numeric))
                {
                    amount = numeric;
                }

                var name = CysatorDisplayText.ForName(o.Name);
                return new StoredValueReportOverhead(
                    name is { Length: > 0 } ? name : "(brak nazwy)",
                    o.Abbreviation ?? string.Empty,
                    CysatorPolishNumberFormat.FormatField(o.Rate),
                    o.Rate.Value,
                    CysatorStoredPreviewRules.MapOverheadBasisLabel(o.BasisFlagsRaw),
                    raw,
                    amount);
            })
            .ToList();

        // The header VAT row is added only when no overhead has abbreviation "V" and the header
        // holds VAT. It is appended after sorting, so it is always last and has no rate or basis.
        var hasVatRow = overheads.Any(o => o.Abbreviation == "V");
        if (!hasVatRow && CysatorStoredPreviewRules.TryStoredHeaderVat(estimate, out var headerVat))
        {
            overheads.Add(new StoredValueReportOverhead(
                "VAT",
                "V",
                string.Empty,
                null,
                string.Empty,
                CysatorPolishNumberFormat.Format(headerVat),
                headerVat));
        }

        return overheads;
    }

    /// <summary>
    /// Only the first multiplier set is reported. An estimate with none gives an empty list.
    /// </summary>
    private static IReadOnlyList<StoredValueReportMultiplier> MultipliersOnce(CysatorReadonlyEstimate estimate)
    {
        if (estimate.Multipliers.Count == 0)
        {
            return [];
        }

        var first = estimate.Multipliers[0];
        // Each factor's number is the displayable value when available, otherwise the field's raw
        // Value.
        var labor = CysatorStoredPreviewRules.TryDisplayNumber(first.Labor, out var laborValue)
            ? laborValue
            : first.Labor.Value;
        var material = CysatorStoredPreviewRules.TryDisplayNumber(first.Material, out var materialValue)
            ? materialValue
            : first.Material.Value;
        var equipment = CysatorStoredPreviewRules.TryDisplayNumber(first.Equipment, out var equipmentValue)
            ? equipmentValue
            : first.Equipment.Value;
        return
        [
            new StoredValueReportMultiplier(
                CysatorPolishNumberFormat.FormatField(first.Labor),
                CysatorPolishNumberFormat.FormatField(first.Material),
                CysatorPolishNumberFormat.FormatField(first.Equipment),
                labor,
                material,
                equipment),
        ];
    }

    private static StoredValueReportSummary Summary(CysatorReadonlyEstimate estimate, IReadOnlyList<CysatorReadonlyElementNode> roots)
    {
        // Net total sums only the root elements' Wa values that can be displayed, so nested
        // elements are not counted twice. Roots of 100 and 50.5 plus one unreadable root give
        // 150.5. If no root contributes, the total becomes null rather than 0.
        decimal? netTotal = 0m;
        var hasNetParts = false;
        foreach (var root in roots)
        {
            if (CysatorStoredPreviewRules.TryDisplayNumber(root.Element.Wa, out var wa))
            {
                netTotal = (netTotal ?? 0m) + wa;
                hasNetParts = true;
            }
        }

        if (!hasNetParts)
        {
            netTotal = null;
        }

        // Unlike the VAT row check in Overheads, this lookup also accepts overheads flagged IsVat.
        // The first match supplies the percent and the amount text.
        var vatOverhead = estimate.Overheads.FirstOrDefault(o => o.IsVat || o.Abbreviation == "V");
        var vatRate = vatOverhead?.Rate.Value;
        var vatPercent = vatRate is { } rate ? CysatorPolishNumberFormat.Format(rate) : string.Empty;
        var vatAmount = vatOverhead is null
            ? string.Empty
            : CysatorStoredPreviewRules.ResolveOverheadAmount(estimate, vatOverhead);

        // VAT precedence: a checksum entry first, then the stored header VAT, and last the parsed
        // amount text of the VAT overhead.
        decimal? vatValue = TryChecksumAmount(estimate, ["VAT", "V", "Vat"]);
        if (vatValue is null && CysatorStoredPreviewRules.TryStoredHeaderVat(estimate, out var headerVat))
        {
            vatValue = headerVat;
        }

        if (vatValue is null && vatAmount.Length > 0 && vatAmount != MissingOverheadAmount &&
            decimal.TryParse(vatAmount.Replace(" ", string.Empty).Replace(",", "."), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var vatNumeric))
        {
            vatValue = vatNumeric;
        }

        // Gross comes only from checksum entries. It is not derived from net plus VAT, and it
        // stays null when no key matches.
        var grossValue = TryChecksumAmount(estimate, ["brutto", "BRUTTO", "wg", "wbr", "WartoscBrutto"]);
        var vatNote = CysatorStoredPreviewRules.FormatVatNote(vatPercent, vatValue.HasValue);

        return new StoredValueReportSummary(
            netTotal,
            netTotal is { } net ? CysatorPolishNumberFormat.Format(net) : string.Empty,
            vatValue,
            vatPercent,
            grossValue,
            vatNote);
    }

    /// <summary>
    /// Keys are compared ignoring case. The loops go through checksums, then entries, then keys, so
    /// the earliest matching entry wins regardless of key order. An entry whose first tab segment
    /// cannot be displayed is skipped, and the search continues.
    /// </summary>
    private static decimal? TryChecksumAmount(CysatorReadonlyEstimate estimate, params string[] keys)
    {
        foreach (var checksum in estimate.Checksums)
        {
            foreach (var entry in checksum.Entries)
            {
                foreach (var key in keys)
                {
                    if (!entry.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var first = CysatorDisplayText.FirstTabSegment(entry.RawValue);
                    // Only the first tab-separated segment is wrapped as an unparsed field with no
                    // value, leaving interpretation to TryDisplayNumber.
                    var field = new CysatorStoredNumberField(first, null, CysatorStoredParseStatus.Unparsed);
                    if (CysatorStoredPreviewRules.TryDisplayNumber(field, out var value))
                    {
                        return value;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Each dictionary entry keeps both prices as display text and as the raw field value. The list
    /// is materialized once with ToArray.
    /// </summary>
    private static IReadOnlyList<StoredValueReportResource> Dictionary(CysatorReadonlyEstimate estimate) =>
        estimate.ResourceDictionary
            .Select(entry => new StoredValueReportResource(
                CysatorDisplayText.ForName(entry.Type),
                CysatorDisplayText.ForName(entry.SourceId),
                CysatorDisplayText.ForName(entry.Name),
                CysatorDisplayText.ForName(entry.Unit),
                CysatorPolishNumberFormat.Display(entry.PurchasePrice).Text,
                entry.PurchasePrice.Value,
                CysatorPolishNumberFormat.Display(entry.CatalogPrice).Text,
                entry.CatalogPrice.Value))
            .ToArray();

    private static StoredValueReportCell OverlayName(WorkingLine? working, string sourceName)
    {
        if (working is null)
        {
            return TextCell(CysatorDisplayText.ForName(sourceName));
        }

        // A dirty field shows its current text and keeps the source text as the note. A clean one
        // has no note. Name and unit cells carry no number.
        return new StoredValueReportCell(
            CysatorDisplayText.ForName(working.Name.CurrentRaw),
            default,
            working.Name.IsDirty,
            working.Name.IsDirty ? working.Name.SourceRaw : null);
    }

    private static StoredValueReportCell OverlayUnit(WorkingLine? working, string sourceUnit)
    {
        if (working is null)
        {
            return TextCell(CysatorDisplayText.ForName(sourceUnit));
        }

        return new StoredValueReportCell(
            CysatorDisplayText.ForName(working.Unit.CurrentRaw),
            default,
            working.Unit.IsDirty,
            working.Unit.IsDirty ? working.Unit.SourceRaw : null);
    }

    private static StoredValueReportCell OverlayQuantity(WorkingLine? working, string sourceRaw)
    {
        if (working is null)
        {
            return FromRaw(sourceRaw);
        }

        // The number is parsed from the first tab segment of the current text. An empty or null
        // current text leaves it null.
        var text = CysatorPolishNumberFormat.DisplayRaw(working.Quantity.CurrentRaw).Text;
        decimal? numeric = null;
        if (working.Quantity.CurrentRaw is { Length: > 0 } raw &&
            CysatorStoredNumberParser.TryParse(CysatorDisplayText.FirstTabSegment(raw), out var value))
        {
            numeric = value;
        }

        return new StoredValueReportCell(
            text,
            numeric,
            working.Quantity.IsDirty,
            working.Quantity.IsDirty ? working.Quantity.SourceRaw : null);
    }

    private static StoredValueReportCell TextCell(string text) => new(text);

    private static StoredValueReportCell FromRaw(string raw)
    {
        var display = CysatorPolishNumberFormat.DisplayRaw(raw).Text;
        decimal? numeric = null;
        // A null raw value still gets display text but no number.
        if (raw is not null && CysatorStoredNumberParser.TryParse(CysatorDisplayText.FirstTabSegment(raw), out var value))
        {
            numeric = value;
        }

        return new StoredValueReportCell(display, numeric);
    }

    private static StoredValueReportCell NumberCell(
        CysatorStoredNumberField field,
        string? sourceRaw = null)
    {
        var obrab = CysatorPolishNumberFormat.Display(field);
        // Falls back to the field's own Value when no display number is available, so a cell can
        // carry a number even without a readable one.
        var numeric = CysatorStoredPreviewRules.TryDisplayNumber(field, out var value) ? value : field.Value;
        return new StoredValueReportCell(obrab.Text, numeric, false, sourceRaw);
    }

    private static StoredValueReportCell PositionValue(CysatorReadonlyPosition position)
    {
        var resolved = CysatorStoredPreviewRules.ResolvePositionItemValue(position);
        // Missing and unrepresentable values become "—" with a null number, which keeps the
        // session difference from being computed for that position.
        if (resolved.Field.Status is CysatorStoredParseStatus.Missing or CysatorStoredParseStatus.Unrepresentable)
        {
            return new StoredValueReportCell(MissingOverheadAmount, null, false, resolved.Note);
        }

        return NumberCell(resolved.Field, resolved.Note);
    }

    /// <summary>
    /// An out-of-range slot yields a Missing field instead of throwing. A vector with two numbers
    /// therefore gives an empty third column.
    /// </summary>
    private static CysatorStoredNumberField SlotField(CysatorStoredNumberVector vector, int index) =>
        index >= 0 && index < vector.Numbers.Count
            ? vector.Numbers[index]
            : CysatorStoredNumberField.Missing();

    private static string Catalog(CysatorReadonlyPosition position)
    {
        // Joins the non-empty family, table and column with single spaces. The short label is used
        // only when all three are empty.
        var basisLabel = string.Join(" ", new[]
        {
            position.CatalogBasis.CatalogFamily,
            position.CatalogBasis.Table,
            position.CatalogBasis.Column,
        }.Where(part => !string.IsNullOrEmpty(part)));
        if (string.IsNullOrEmpty(basisLabel))
        {
            basisLabel = position.CatalogBasis.ShortLabel ?? string.Empty;
        }

        return CysatorDisplayText.ForSingleLine(basisLabel);
    }

    private static int RankOverhead(string abbreviation)
    {
        var rank = CysatorStoredPreviewRules.OverheadRank(abbreviation);
        // Negative ranks from the rules are mapped to 3.
        return rank < 0 ? 3 : rank;
    }
}
