/*
 * Turns stored estimate evidence into preview values, reading numbers the file already holds
 * instead of recomputing them. Resource amounts come from the wa or wb columns, and position
 * values come from wa or else a rounded ob×cj product flagged as display-only. Overhead amounts
 * run through a fixed cascade: inline value, header VAT, extra rate column, checksum entries, then
 * summed wn slots. Auxiliary-percent helpers read op and nz to find a percent of an R, M or S
 * basis. Everything is static and stateless, and TryDisplayNumber and Slot are the parse and
 * positional lookup nearly every path shares.
 */
using System.Globalization;

namespace Cysator.Domain;

/// <summary>
/// Pure mapping from stored estimate evidence to preview values:
/// column mapping, stored overhead amounts and checksum lookups.
/// </summary>
public static class CysatorStoredPreviewRules
{
    /// <summary>
    /// Value ResolveOverheadAmount returns when no step of its cascade produces an amount.
    /// </summary>
    public const string MissingOverheadAmount = "—";
    public const string MissingStoredValue = "—";
    /// <summary>
    /// Note paired with a Missing field when a position or element has no usable wa and, for
    /// positions, no parseable ob×cj.
    /// </summary>
    public const string MissingStoredValueNote = "brak wartości w pliku";
    public const string VatAmountMissingPrefix = "kwota VAT nie jest zapisana w pliku";
    public const string StoredItemValueFromWaNote = "z pliku: wa";
    /// <summary>
    /// Goes with IsDisplayOnly true in ResolvePositionItemValue, marking a product computed here
    /// rather than read from the file.
    /// </summary>
    public const string DisplayOnlyQuantityTimesUnitPriceNote = "wyliczenie podglądu: ob×cj (brak zapisanej wa)";
    public const string OverheadAmountFromWnNote = "z pliku: wn w kolejności NARZUTY (Kp, Z, …)";
    /// <summary>
    /// Describes the condition DetectUnitPriceIncludesOverheads tests for: Kp and Z already folded
    /// into the stored unit price.
    /// </summary>
    public const string UnitPriceIncludesOverheadsWarning = "cena jednostkowa z pliku zawiera już narzuty Kp i Z — doliczenie ich ponownie zdubluje narzuty";
    public const string ResourceAmountNotProductNote = "nie il×ce";
    public const string HeaderVatNote = "z pliku: wn nagłówka kosztorysu (3. wartość)";
    /// <summary>
    /// Format placeholders are filled by FormatAuxiliaryPercentNote: {0} is the Polish-formatted
    /// percent and {1} the basis type; the M-only note ignores {1}.
    /// </summary>
    public const string AuxiliaryMaterialOfMNote = "materiały pomocnicze: {0}% wartości M";
    public const string AuxiliaryPercentOfNote = "nakład pomocniczy: {0}% wartości {1}";
    public const string OwnPriceNote = "cena własna (cjw) — wartość = ob×cj";

    /// <summary>
    /// Provenance of a replayed resource amount: Key is "wa" or "wb", Slot is the zero-based
    /// column, and a miss gives Missing, an empty key, slot -1 and an empty note.
    /// </summary>
    public readonly record struct ResourceAmountSource(
        CysatorStoredNumberField Field,
        string Key,
        int Slot,
        string Note);

    /// <summary>
    /// Same lookup as ResolveResourceAmount with the provenance dropped.
    /// </summary>
    public static CysatorStoredNumberField ResourceStoredAmount(CysatorReadonlyResourceInput input)
    {
        return ResolveResourceAmount(input).Field;
    }

    /// <summary>Replayed resource value with provenance. Product is never a substitute.</summary>
    public static ResourceAmountSource ResolveResourceAmount(CysatorReadonlyResourceInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Non-zero values in wa and then wb are tried before zeros are accepted, so a stored 0 in
        // wa does not hide a real amount in wb; for example wa "0" and wb "12,50" yields wb 12,50.
        var rms = RmsType(input.ResolvedType);
        if (TryPickResourceNumber(input.Wa, rms, nonZeroOnly: true, out var picked, out var slot))
        {
            return new ResourceAmountSource(picked, "wa", slot, FormatResourceAmountNote("wa", slot, input.Wa.Segments.Count));
        }

        if (TryPickResourceNumber(input.Wb, rms, nonZeroOnly: true, out picked, out slot))
        {
            return new ResourceAmountSource(picked, "wb", slot, FormatResourceAmountNote("wb", slot, input.Wb.Segments.Count));
        }

        if (TryPickResourceNumber(input.Wa, rms, nonZeroOnly: false, out picked, out slot))
        {
            return new ResourceAmountSource(picked, "wa", slot, FormatResourceAmountNote("wa", slot, input.Wa.Segments.Count));
        }

        if (TryPickResourceNumber(input.Wb, rms, nonZeroOnly: false, out picked, out slot))
        {
            return new ResourceAmountSource(picked, "wb", slot, FormatResourceAmountNote("wb", slot, input.Wb.Segments.Count));
        }

        // Reached only when neither column has any parseable segment, zero included.
        return new ResourceAmountSource(CysatorStoredNumberField.Missing(), string.Empty, -1, string.Empty);
    }

    /// <summary>
    /// Applies RMS column semantics when at least three columns are stored:
    /// R→kol.1, M→kol.2, S→kol.3; otherwise the first numeric column is used.
    /// </summary>
    private static bool TryPickResourceNumber(
        CysatorStoredTabField field,
        string type,
        bool nonZeroOnly,
        out CysatorStoredNumberField number,
        out int slot)
    {
        number = CysatorStoredNumberField.Missing();
        slot = -1;
        // Unavailable and Transport statuses count as no evidence; every other status still goes
        // through per-segment parsing.
        if (field.Status is CysatorStoredParseStatus.Unavailable or CysatorStoredParseStatus.Transport)
        {
            return false;
        }

        // Keeps slot index, original field and parsed value for every segment that parses (and is
        // non-zero when required), in column order.
        var numeric = new List<(int Slot, CysatorStoredNumberField Field, decimal Value)>();
        for (var i = 0; i < field.Segments.Count; i++)
        {
            var candidate = field.NumberAt(i);
            if (!TryDisplayNumber(candidate, out var parsed))
            {
                continue;
            }

            if (nonZeroOnly && parsed == 0m)
            {
                continue;
            }

            numeric.Add((i, candidate, parsed));
        }

        if (numeric.Count == 0)
        {
            return false;
        }

        // The preferred column applies only with at least three segments and only if that slot
        // survived filtering. For M with "10 20 30" the pick is 20 at slot 1, while with "10 20"
        // it is 10 at slot 0; if slot 1 holds 0 in the non-zero pass, the first non-zero column
        // wins instead.
        var preferredSlot = type switch
        {
            "R" => 0,
            "M" => 1,
            "S" => 2,
            _ => -1,
        };
        if (preferredSlot >= 0 && field.Segments.Count >= 3)
        {
            foreach (var candidate in numeric)
            {
                if (candidate.Slot == preferredSlot)
                {
                    number = candidate.Field;
                    slot = candidate.Slot;
                    return true;
                }
            }
        }

        number = numeric[0].Field;
        slot = numeric[0].Slot;
        return true;
    }

    private static string FormatResourceAmountNote(string key, int slot, int segmentCount)
    {
        // The column number is shown one-based and only when more than one segment exists: key wa,
        // slot 1, three segments gives "z pliku: RMS wa kol. 2 (nie il×ce)".
        var columnPart = segmentCount > 1 ? $" kol. {slot + 1}" : string.Empty;
        return $"z pliku: RMS {key}{columnPart} (nie il×ce)";
    }

    /// <summary>Any numeric column is presentable; non-numeric or blank text is missing.</summary>
    public static bool TryDisplayNumber(CysatorStoredNumberField field, out decimal value)
    {
        ArgumentNullException.ThrowIfNull(field);
        // An already parsed value is taken as is; otherwise only the first tab segment of Raw is
        // reparsed after removing ordinary and no-break spaces, so grouped text like "1 234,50"
        // reaches the parser as "1234,50".
        if (field.Status == CysatorStoredParseStatus.Parsed && field.Value is { } v)
        {
            value = v;
            return true;
        }

        value = default;
        var raw = CysatorDisplayText.FirstTabSegment(field.Raw);
        if (raw.Length == 0)
        {
            return false;
        }

        return CysatorStoredNumberParser.TryParse(raw.Replace(" ", string.Empty).Replace("\u00a0", string.Empty), out value);
    }

    /// <summary>
    /// Returns the first entry that either parsed or displays as non-placeholder text at two
    /// decimals, so unparsed but displayable text can be returned; Missing when none qualifies.
    /// </summary>
    public static CysatorStoredNumberField FirstFilledNumber(CysatorStoredNumberVector vector)
    {
        ArgumentNullException.ThrowIfNull(vector);
        for (var i = 0; i < vector.Numbers.Count; i++)
        {
            var number = vector.Numbers[i];
            if (number.Status == CysatorStoredParseStatus.Parsed && number.Value.HasValue)
            {
                return number;
            }

            var (text, isPlaceholder) = CysatorPolishNumberFormat.Display(number, decimals: 2);
            if (text.Length > 0 && !isPlaceholder)
            {
                return number;
            }
        }

        return CysatorStoredNumberField.Missing();
    }

    /// <summary>
    /// Empty when the amount is present. Otherwise the rate is trimmed and a trailing ",00" or
    /// ".00" is dropped, so "23,00" gives the prefix plus " — stawka 23%"; "23,0" is kept whole,
    /// and a blank rate gives just the prefix and a period.
    /// </summary>
    public static string FormatVatNote(string storedRateText, bool amountPresent)
    {
        if (amountPresent)
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(storedRateText))
        {
            return VatAmountMissingPrefix + ".";
        }

        var rate = storedRateText.Trim();
        if (rate.EndsWith(",00", StringComparison.Ordinal) || rate.EndsWith(".00", StringComparison.Ordinal))
        {
            rate = rate[..^3];
        }

        return VatAmountMissingPrefix + " — stawka " + rate + "%";
    }

    /// <summary>
    /// Returns the first space- or tab-separated token equal to R, M or S in any case, uppercased,
    /// so "x m" gives "M"; empty when no token matches.
    /// </summary>
    public static string RmsType(string resolvedType)
    {
        if (string.IsNullOrWhiteSpace(resolvedType))
        {
            return string.Empty;
        }

        foreach (var token in resolvedType.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (token.Equals("R", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("M", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("S", StringComparison.OrdinalIgnoreCase))
            {
                return token.ToUpperInvariant();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Only tokens of the form key=1, 1,00 or 1.00 count, and nr, nm and ns map to R, M and S in
    /// input order. "nr=1 nm=0 ns=1,00" gives "od R, S", and a repeated key is listed twice.
    /// </summary>
    public static string MapOverheadBasisLabel(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        var parts = new List<string>(2);
        foreach (var segment in raw.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = segment.Split('=');
            if (pair.Length != 2 || pair[1] is not ("1" or "1,00" or "1.00"))
            {
                continue;
            }

            switch (pair[0])
            {
                case "nr":
                    parts.Add("R");
                    break;
                case "nm":
                    parts.Add("M");
                    break;
                case "ns":
                    parts.Add("S");
                    break;
            }
        }

        return parts.Count == 0 ? string.Empty : "od " + string.Join(", ", parts);
    }

    /// <summary>Positional slot in NARZUTY order (Kp→0, Z→1, V→2).</summary>
    public static CysatorStoredNumberField Slot(CysatorStoredNumberVector vector, int index)
    {
        ArgumentNullException.ThrowIfNull(vector);
        // An out-of-range index, including -1 from OverheadRank, gives Missing rather than
        // throwing.
        if (index < 0 || index >= vector.Numbers.Count)
        {
            return CysatorStoredNumberField.Missing();
        }

        return vector.Numbers[index];
    }

    /// <summary>
    /// IsDisplayOnly is true only for the ob×cj product built by ResolvePositionItemValue.
    /// </summary>
    public readonly record struct StoredItemValue(
        CysatorStoredNumberField Field,
        string SourceKey,
        string Note,
        bool IsDisplayOnly);

    /// <summary>
    /// wa wins whenever it parses, even as zero; the ob×cj product is used only when wa gives no
    /// number.
    /// </summary>
    public static StoredItemValue ResolvePositionItemValue(CysatorReadonlyPosition position)
    {
        ArgumentNullException.ThrowIfNull(position);
        if (TryDisplayNumber(position.Wa, out _))
        {
            return new StoredItemValue(position.Wa, "wa", StoredItemValueFromWaNote, false);
        }

        if (TryQuantityTimesUnitPrice(position.QuantityRaw, position.UnitPriceRaw, out var product))
        {
            // The product is wrapped as a Parsed field with Polish-formatted raw text, so later
            // TryDisplayNumber calls read Value directly.
            var display = new CysatorStoredNumberField(
                CysatorPolishNumberFormat.Format(product),
                product,
                CysatorStoredParseStatus.Parsed);
            return new StoredItemValue(display, "ob×cj", DisplayOnlyQuantityTimesUnitPriceNote, true);
        }

        return new StoredItemValue(CysatorStoredNumberField.Missing(), string.Empty, MissingStoredValueNote, false);
    }

    /// <summary>
    /// Elements have only the wa step and no ob×cj fallback.
    /// </summary>
    public static StoredItemValue ResolveElementItemValue(CysatorReadonlyElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (TryDisplayNumber(element.Wa, out _))
        {
            return new StoredItemValue(element.Wa, "wa", StoredItemValueFromWaNote, false);
        }

        return new StoredItemValue(CysatorStoredNumberField.Missing(), string.Empty, MissingStoredValueNote, false);
    }

    /// <summary>
    /// Slot follows OverheadRank: 0 is Kp, 1 is Z, 2 is V.
    /// </summary>
    public static CysatorStoredNumberField ResolvePositionOverhead(CysatorReadonlyPosition position, int slot)
    {
        return Slot(position.Wn, slot);
    }

    public static CysatorStoredNumberField ResolveElementOverhead(CysatorReadonlyElement element, int slot)
    {
        return Slot(element.WnVector, slot);
    }

    /// <summary>
    /// Both tokens are read from their first tab segment with spaces removed. The product is
    /// rounded to two decimals away from zero, so 2,5 × 3,333 = 8,3325 becomes 8,33 and 0,5 × 0,01
    /// = 0,005 becomes 0,01.
    /// </summary>
    public static bool TryQuantityTimesUnitPrice(string quantityRaw, string unitPriceRaw, out decimal product)
    {
        product = default;
        if (!TryParseStoredToken(quantityRaw, out var quantity) || !TryParseStoredToken(unitPriceRaw, out var unitPrice))
        {
            return false;
        }

        product = decimal.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// Half of the smallest two-decimal unit, so two amounts match when rounding to two places
    /// could explain their difference.
    /// </summary>
    private const decimal OverheadEvidenceTolerance = 0.005m;

    /// <summary>
    /// Rates are looked up once and may be null, which only switches off the rate-based test; the
    /// first matching position ends the scan.
    /// </summary>
    public static bool DetectUnitPriceIncludesOverheads(CysatorReadonlyEstimate estimate)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        TryOverheadRate(estimate, "Kp", out var kpRate);
        TryOverheadRate(estimate, "Z", out var zRate);
        foreach (var position in AllPositions(estimate))
        {
            if (PositionLooksLikeUnitPriceIncludesOverheads(position, kpRate, zRate))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Cascade order: inline stored value, header VAT for VAT overheads, extra amount column in the
    /// rate text, checksum entries, summed wn slots, then the missing marker. The first step that
    /// yields text wins.
    /// </summary>
    public static string ResolveOverheadAmount(CysatorReadonlyEstimate estimate, CysatorReadonlyOverhead overhead)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        ArgumentNullException.ThrowIfNull(overhead);

        var (inline, inlineIsPlaceholder) = CysatorPolishNumberFormat.Display(overhead.StoredValue, decimals: 2);
        if (inline.Length > 0 && !inlineIsPlaceholder)
        {
            return inline;
        }

        // A VAT overhead is recognised by either the IsVat flag or the abbreviation V.
        if ((overhead.IsVat || overhead.Abbreviation == "V") &&
            TryStoredHeaderVat(estimate, out var headerVat))
        {
            return CysatorPolishNumberFormat.Format(headerVat);
        }

        if (TryExtraAmountColumn(overhead.Rate.Raw, out var extra))
        {
            return extra;
        }

        // Checksum entries are scanned in stored order; a matching key whose raw value does not
        // format lets the scan continue.
        foreach (var checksum in estimate.Checksums)
        {
            foreach (var entry in checksum.Entries)
            {
                if (!OverheadKeyMatches(entry.Key, overhead))
                {
                    continue;
                }

                if (CysatorPolishNumberFormat.TryFormatRaw(entry.RawValue, decimals: 2, out var formatted))
                {
                    return formatted;
                }
            }
        }

        // Only Kp, Z and V have a rank, so other overheads skip the slot sum.
        var rank = OverheadRank(overhead.Abbreviation);
        if (rank >= 0 && TrySumStoredOverheadSlot(estimate, rank, out var slotSum))
        {
            return CysatorPolishNumberFormat.Format(slotSum);
        }

        return MissingOverheadAmount;
    }

    public static int OverheadRank(string abbreviation) => abbreviation switch
    {
        "Kp" => 0,
        "Z" => 1,
        "V" => 2,
        _ => -1,
    };

    /// <summary>Reads <c>wn1…wn3</c> per target in <c>NARZUTY</c> order (Kp→0, Z→1, V→2).</summary>
    private static bool TrySumStoredOverheadSlot(CysatorReadonlyEstimate estimate, int rank, out decimal sum)
    {
        sum = default;
        var found = false;
        var nonZeroFound = false;
        // Element nodes built by CysatorReadonlyElementGroups.Build are summed first, and their
        // sum is returned only if some slot is non-zero. With elements 0 and 0 and positions 5 and
        // 7, the result is 12; with no parseable positions, the zero element sum is still returned
        // as found.
        foreach (var node in CysatorReadonlyElementGroups.Build(estimate.Elements))
        {
            if (!TryDisplayNumber(Slot(node.Element.WnVector, rank), out var amount))
            {
                continue;
            }

            sum += amount;
            found = true;
            if (amount != 0)
            {
                nonZeroFound = true;
            }
        }

        if (nonZeroFound)
        {
            return true;
        }

        var positionSum = 0m;
        var positionFound = false;
        foreach (var position in AllPositions(estimate))
        {
            if (!TryDisplayNumber(Slot(position.Wn, rank), out var amount))
            {
                continue;
            }

            positionSum += amount;
            positionFound = true;
        }

        if (positionFound)
        {
            sum = positionSum;
            return true;
        }

        return found;
    }

    /// <summary>
    /// Yields positions under elements first, then orphan positions.
    /// </summary>
    private static IEnumerable<CysatorReadonlyPosition> AllPositions(CysatorReadonlyEstimate estimate)
    {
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

    /// <summary>
    /// Two independent tests; either one succeeding marks the position.
    /// </summary>
    private static bool PositionLooksLikeUnitPriceIncludesOverheads(
        CysatorReadonlyPosition position,
        decimal? kpRate,
        decimal? zRate)
    {
        var itemValue = ResolvePositionItemValue(position);
        if (!TryDisplayNumber(itemValue.Field, out var itemValueDecimal) ||
            !TryDisplayNumber(Slot(position.Wn, 0), out var kp) ||
            !TryDisplayNumber(Slot(position.Wn, 1), out var z))
        {
            return false;
        }

        // The first test needs no rates: resources 100, Kp 10 and Z 5,50 against an item value of
        // 115,50 match within tolerance.
        if (TrySumResourceAmounts(position, out var resourceSum) && MoneyClose(itemValueDecimal, resourceSum + kp + z))
        {
            return true;
        }

        // The second test backs out the net value and recomputes Kp on net and Z on net plus Kp.
        // With rates 10% and 15% and item 126,50, Kp 10, Z 16,50: net 100, expected Kp 10,00 and
        // expected Z 110 × 15% = 16,50, so it matches.
        var netResourceValue = itemValueDecimal - kp - z;
        if (netResourceValue <= 0 || kpRate is not { } kpPercent || zRate is not { } zPercent)
        {
            return false;
        }

        var expectedKp = decimal.Round(netResourceValue * kpPercent / 100m, 2, MidpointRounding.AwayFromZero);
        var expectedZ = decimal.Round((netResourceValue + kp) * zPercent / 100m, 2, MidpointRounding.AwayFromZero);
        return MoneyClose(expectedKp, kp) && MoneyClose(expectedZ, z);
    }

    /// <summary>
    /// Sums each input's provenance-resolved amount and skips inputs without a number; false only
    /// when no input contributes.
    /// </summary>
    private static bool TrySumResourceAmounts(CysatorReadonlyPosition position, out decimal sum)
    {
        sum = default;
        var found = false;
        foreach (var input in position.ResourceInputs)
        {
            if (!TryDisplayNumber(ResolveResourceAmount(input).Field, out var amount))
            {
                continue;
            }

            sum += amount;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Takes the first overhead whose abbreviation matches case-insensitively and whose rate
    /// parses; a matching overhead with an unparseable rate lets the search go on.
    /// </summary>
    private static bool TryOverheadRate(CysatorReadonlyEstimate estimate, string abbreviation, out decimal? rate)
    {
        rate = null;
        foreach (var overhead in estimate.Overheads)
        {
            if (string.Equals(overhead.Abbreviation, abbreviation, StringComparison.OrdinalIgnoreCase) &&
                TryDisplayNumber(overhead.Rate, out var value))
            {
                rate = value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Inclusive, so a difference of exactly 0,005 still counts as close.
    /// </summary>
    private static bool MoneyClose(decimal left, decimal right)
    {
        return Math.Abs(left - right) <= OverheadEvidenceTolerance;
    }

    /// <summary>
    /// Same cleanup as TryDisplayNumber's fallback, applied to a plain raw string.
    /// </summary>
    private static bool TryParseStoredToken(string? raw, out decimal value)
    {
        value = default;
        var token = CysatorDisplayText.FirstTabSegment(raw);
        if (token.Length == 0)
        {
            return false;
        }

        return CysatorStoredNumberParser.TryParse(token.Replace(" ", string.Empty).Replace("\u00a0", string.Empty), out value);
    }

    /// <summary>
    /// OV extra column after rate, e.g. <c>4.0\t967.3</c> selects 967.3, not the leading 4.0.
    /// </summary>
    private static bool TryExtraAmountColumn(string? rateRaw, out string text)
    {
        text = string.Empty;
        if (string.IsNullOrEmpty(rateRaw))
        {
            return false;
        }

        // Columns after the rate are scanned in order. Blank tokens and the listed 0 or 1
        // spellings are skipped, as is any column formatting the same as the rate; the first
        // remaining formattable column wins, so "8\t1,00\t250" selects 250 at two decimals.
        var columns = rateRaw.Split('\t');
        if (columns.Length < 2)
        {
            return false;
        }

        // The formatted rate is used only to skip a later column that repeats it.
        CysatorPolishNumberFormat.TryFormatRaw(columns[0], decimals: 2, out var rateFormatted);
        for (var i = 1; i < columns.Length; i++)
        {
            var token = columns[i].Trim();
            if (token.Length == 0 || token is "0,0" or "0.0" or "1,0" or "1.0" or "0,00" or "0.00" or "1,00" or "1.00" or "0" or "1")
            {
                continue;
            }

            if (CysatorPolishNumberFormat.TryFormatRaw(token, decimals: 2, out var formatted) &&
                formatted != rateFormatted)
            {
                text = formatted;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches the abbreviation, then the display form of the name, then fixed aliases, all
    /// case-insensitively: K or KP for Kp, Zysk for Z, VAT for V.
    /// </summary>
    private static bool OverheadKeyMatches(string key, CysatorReadonlyOverhead overhead)
    {
        if (key.Equals(overhead.Abbreviation, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(overhead.Name) &&
            key.Equals(CysatorDisplayText.ForName(overhead.Name), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return overhead.Abbreviation switch
        {
            "Kp" => key.Equals("K", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("KP", StringComparison.OrdinalIgnoreCase),
            "Z" => key.Equals("Zysk", StringComparison.OrdinalIgnoreCase),
            "V" => key.Equals("VAT", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("Vat", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    /// <summary>
    /// The estimate's overall VAT read from the header NARZUTY vector
    /// (Kp, Z, then wn[2] = VAT). Returns false when absent or non-numeric.
    /// </summary>
    public static bool TryStoredHeaderVat(CysatorReadonlyEstimate estimate, out decimal vat)
    {
        // OverheadRank("V") is 2, the third position of the header wn vector.
        ArgumentNullException.ThrowIfNull(estimate);
        return TryDisplayNumber(
            Slot(estimate.HeaderWn, OverheadRank("V")),
            out vat);
    }

    /// <summary>Only explicit percent evidence + basis M may feed an M base.</summary>
    public static bool TryAuxiliaryMaterialPercent(CysatorReadonlyResourceInput input, out decimal percent)
    {
        // A basis other than M makes this false even when a percent parses.
        return TryAuxiliaryPercent(input, out var basis, out percent) && basis == "M";
    }

    /// <summary>
    /// The basis comes from op and the percent from nz; a negative percent is rejected, and
    /// basisType is reset to empty on any failure.
    /// </summary>
    public static bool TryAuxiliaryPercent(CysatorReadonlyResourceInput input, out string basisType, out decimal percent)
    {
        ArgumentNullException.ThrowIfNull(input);
        basisType = string.Empty;
        percent = default;
        if (!TryAuxiliaryBasis(input.OpRaw, out basisType))
        {
            return false;
        }

        if (!TryAcceptedPercent(input.Nz, out percent) || percent < 0)
        {
            basisType = string.Empty;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Auxiliary percent-of-M inputs are skipped so they stay out of the base they are applied to;
    /// other inputs count only when their RMS type is M and their amount parses. An empty list
    /// gives 0.
    /// </summary>
    public static decimal MaterialAmountBase(IReadOnlyList<CysatorReadonlyResourceInput> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var sum = 0m;
        foreach (var input in inputs)
        {
            if (TryAuxiliaryMaterialPercent(input, out _))
            {
                continue;
            }

            if (!RmsType(input.ResolvedType).Equals("M", StringComparison.Ordinal))
            {
                continue;
            }

            if (TryDisplayNumber(ResourceStoredAmount(input), out var amount))
            {
                sum += amount;
            }
        }

        return sum;
    }

    /// <summary>
    /// Overload with the basis fixed to M; yields text like "5% M" when Format renders the percent
    /// as 5.
    /// </summary>
    public static string FormatAuxiliaryPercentLabel(decimal percent) => FormatAuxiliaryPercentLabel(percent, "M");

    public static string FormatAuxiliaryPercentLabel(decimal percent, string basisType)
        => CysatorPolishNumberFormat.Format(percent) + "% " + basisType;

    public static string FormatAuxiliaryPercentNote(decimal percent) => FormatAuxiliaryPercentNote(percent, "M");

    /// <summary>
    /// The M basis picks the note that uses only the percent; any other basis fills both
    /// placeholders.
    /// </summary>
    public static string FormatAuxiliaryPercentNote(decimal percent, string basisType)
        => string.Format(
            CultureInfo.InvariantCulture,
            basisType == "M" ? AuxiliaryMaterialOfMNote : AuxiliaryPercentOfNote,
            CysatorPolishNumberFormat.Format(percent),
            basisType);

    /// <summary>
    /// Only text after the first '=' is examined when something follows it, and its first
    /// whitespace token must be R, M or S, so "op=m 5" gives "M". A trailing '=' leaves the whole
    /// string, so "M=" yields the token "M=" and fails.
    /// </summary>
    private static bool TryAuxiliaryBasis(string opRaw, out string basisType)
    {
        basisType = string.Empty;
        if (string.IsNullOrWhiteSpace(opRaw))
        {
            return false;
        }

        var trimmed = opRaw.Trim();
        var equals = trimmed.IndexOf('=');
        if (equals >= 0 && equals + 1 < trimmed.Length)
        {
            trimmed = trimmed[(equals + 1)..];
        }

        var tokens = trimmed.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            return false;
        }

        var basis = tokens[0];
        if (basis.Equals("R", StringComparison.OrdinalIgnoreCase) ||
            basis.Equals("M", StringComparison.OrdinalIgnoreCase) ||
            basis.Equals("S", StringComparison.OrdinalIgnoreCase))
        {
            basisType = basis.ToUpperInvariant();
            return true;
        }

        return false;
    }

    /// <summary>
    /// The vector is split on whitespace into up to three slots and only the first is used: its
    /// parsed value first, then its raw text, then the whole tab raw. With no numbers at all, the
    /// tab raw is parsed directly.
    /// </summary>
    private static bool TryAcceptedPercent(CysatorStoredNumberVector nz, out decimal percent)
    {
        percent = default;
        var split = nz.WithWhitespaceSplit(expectedSlots: 3);
        if (split.Numbers.Count == 0)
        {
            return TryParsePercentToken(split.Tab.Raw, out percent);
        }

        var first = split.Numbers[0];
        if (first.Status == CysatorStoredParseStatus.Parsed && first.Value is { } value)
        {
            percent = value;
            return true;
        }

        return TryParsePercentToken(first.Raw ?? split.Tab.Raw, out percent);
    }

    /// <summary>
    /// A trailing percent sign is removed before spaces are stripped, so "7,5 %" reaches the parser
    /// as "7,5".
    /// </summary>
    private static bool TryParsePercentToken(string? raw, out decimal percent)
    {
        percent = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var trimmed = raw.Trim();
        if (trimmed.EndsWith('%'))
        {
            trimmed = trimmed[..^1].Trim();
        }

        return CysatorStoredNumberParser.TryParse(
            trimmed.Replace(" ", string.Empty).Replace("\u00a0", string.Empty),
            out percent);
    }
}
