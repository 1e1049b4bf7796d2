/*
 * Turns a flat, ordered list of parsed sections into a read-only estimate tree of elements,
 * positions, measurements and resource inputs, plus the file-level lists. Interpret makes one
 * forward pass and tracks the most recent element and position. Measurement and resource-input
 * sections attach to that position, and positions attach to that element. Positions and inputs are
 * first built as mutable drafts. They are frozen only after the pass, so each input can be
 * resolved against the full resource dictionary, even when the dictionary sections come later in
 * the file.
 */
using System.Globalization;
using System.Linq;

namespace Cysator.Domain;

public sealed class CysatorReadonlyHierarchyInterpreter
{
    /// <summary>
    /// Overhead keys copied into BasisFlagsRaw. The output follows this array's order, not the
    /// order the entries appear in the section.
    /// </summary>
    private static readonly string[] OverheadFlagKeys = { "nr", "nm", "ns", "op", "nc" };

    /// <summary>
    /// Returns an estimate in which every section lands in exactly one output list, except element
    /// and position sections, which become tree nodes. Sections that fit no rule, or a measurement
    /// or input with no open position, go to the unassigned list with their original index.
    /// </summary>
    public CysatorReadonlyEstimate Interpret(CysatorStructuralObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        var elements = new List<ElementDraft>();
        var orphanPositions = new List<PositionDraft>();
        var dictionary = new List<CysatorReadonlyResourceDictionaryEntry>();
        var multipliers = new List<CysatorReadonlyMultipliers>();
        var overheads = new List<CysatorReadonlyOverhead>();
        var checksums = new List<CysatorReadonlyChecksum>();
        var unassigned = new List<CysatorReadonlyUnassignedSection>();
        // Parser state shared across loop iterations. An element opens a new scope for positions,
        // and a position opens a scope for measurements and inputs. Dictionary, multiplier,
        // overhead and checksum sections leave both scopes open.
        ElementDraft? currentElement = null;
        PositionDraft? currentPosition = null;

        for (var i = 0; i < observation.Sections.Count; i++)
        {
            var section = observation.Sections[i];
            // The checks run in order and the first match wins, so moving a branch changes how a
            // name that satisfies more than one predicate is classified.
            if (CysatorSectionNames.IsElement(section.Name))
            {
                currentElement = ReadElement(i, section);
                // Resets the position so that measurements following an element header cannot
                // attach to a position under the previous element.
                currentPosition = null;
                elements.Add(currentElement);
                continue;
            }

            if (CysatorSectionNames.IsPozycja(section.Name))
            {
                currentPosition = ReadPosition(i, section);
                if (currentElement is not null)
                {
                    currentElement.Positions.Add(currentPosition);
                }
                else
                {
                    // A position that appears before any element header is kept as an orphan, not
                    // dropped.
                    orphanPositions.Add(currentPosition);
                }

                continue;
            }

            if (CysatorSectionNames.IsMeasurement(section.Name))
            {
                // Every measurement row in the section attaches to the open position, even if
                // unrelated sections came between them.
                if (currentPosition is not null)
                {
                    foreach (var measurement in ReadMeasurements(i, section))
                    {
                        currentPosition.Measurements.Add(measurement);
                    }
                }
                else
                {
                    // A measurement with no open position keeps its raw entries in the unassigned
                    // list.
                    unassigned.Add(Unassigned(i, section));
                }

                continue;
            }

            if (CysatorSectionNames.IsRmsInput(section.Name))
            {
                if (currentPosition is not null)
                {
                    currentPosition.ResourceInputs.Add(ReadResourceInputDraft(i, section));
                }
                else
                {
                    unassigned.Add(Unassigned(i, section));
                }

                continue;
            }

            if (CysatorSectionNames.IsRmsZest(section.Name))
            {
                // Dictionary entries are global. Their list order is the basis for the 1-based
                // ordinal references that ResolveDictionaryIndex accepts.
                dictionary.Add(ReadDictionaryEntry(i, section));
                continue;
            }

            if (CysatorSectionNames.IsMnoznikiRms(section.Name))
            {
                multipliers.Add(ReadMultipliers(i, section));
                continue;
            }

            if (CysatorSectionNames.IsNarzuty(section.Name))
            {
                overheads.Add(ReadOverhead(i, section));
                continue;
            }

            if (CysatorSectionNames.IsSumaKontrolna(section.Name))
            {
                // Checksum sections are stored verbatim: name, entries and bare lines, with
                // nothing parsed.
                checksums.Add(new CysatorReadonlyChecksum(i, section.Name, section.Entries, section.BareLines));
                continue;
            }

            // Any section name that none of the predicates recognise ends up here.
            unassigned.Add(Unassigned(i, section));
        }

        // Freezing happens only now, once the dictionary is complete, because ResolveInput looks
        // entries up by id, section suffix or ordinal. The estimate's last argument is the
        // preamble's wn value, parsed as a 3-slot vector split on whitespace.
        return new CysatorReadonlyEstimate(
            elements.Select(e => e.Freeze(dictionary)).ToArray(),
            orphanPositions.Select(p => p.Freeze(dictionary)).ToArray(),
            dictionary,
            multipliers,
            overheads,
            checksums,
            unassigned,
            FirstVector(observation.PreambleEntries, "wn", 3, splitOnWhitespace: true));
    }

    private static CysatorReadonlyUnassignedSection Unassigned(int index, CysatorSectionObservation section) =>
        new(index, section.Name, section.Entries, section.BareLines);

    /// <summary>
    /// The wn value is parsed once into a 3-slot vector. The scalar Wn is the first slot of that
    /// same parse, so the two can never disagree.
    /// </summary>
    private static ElementDraft ReadElement(int index, CysatorSectionObservation section)
    {
        var wn = FirstVector(section.Entries, "wn", 3, splitOnWhitespace: true);
        return new ElementDraft(
            index,
            section.Name,
            sourceId: FirstRaw(section.Entries, "id"),
            name: FirstRaw(section.Entries, "na"),
            wa: FirstColumnNumber(section.Entries, "wa"),
            kn: FirstVector(section.Entries, "kn", 3),
            wn: FirstSlotOrEmpty(wn, FirstRaw(section.Entries, "wn"), KeyPresent(section.Entries, "wn")),
            wnVector: wn);
    }

    /// <summary>
    /// Most position fields are kept as raw strings. Only kj and wn become 3-slot vectors, and wa
    /// and krn become single numbers. For each key, the first entry with that key is used.
    /// </summary>
    private static PositionDraft ReadPosition(int index, CysatorSectionObservation section) => new(
        index,
        section.Name,
        sourceId: FirstRaw(section.Entries, "id"),
        name: FirstRaw(section.Entries, "na"),
        quantityRaw: FirstRaw(section.Entries, "ob"),
        unit: FirstRaw(section.Entries, "jm"),
        unitPriceRaw: FirstRaw(section.Entries, "cj"),
        catalogBasis: CysatorStoredCatalogBasis.FromRaw(FirstRaw(section.Entries, "pd"), KeyPresent(section.Entries, "pd")),
        kj: FirstVector(section.Entries, "kj", 3),
        wn: FirstVector(section.Entries, "wn", 3, splitOnWhitespace: true),
        wa: FirstColumnNumber(section.Entries, "wa"),
        opRaw: FirstRaw(section.Entries, "op"),
        cjwRaw: FirstRaw(section.Entries, "cjw"),
        krn: FirstColumnNumber(section.Entries, "krn"),
        nuRaw: FirstRaw(section.Entries, "nu"),
        mpnRaw: FirstRaw(section.Entries, "mpn"),
        uwRaw: FirstRaw(section.Entries, "uw"),
        opnRaw: FirstRaw(section.Entries, "opn"),
        prnRaw: FirstRaw(section.Entries, "prn"));

    /// <summary>
    /// A section with several non-empty wo, wy or w rows becomes one measurement per row, in entry
    /// order. For example, wo=2*3 followed by wo=4 yields two measurements, with expressions "2*3"
    /// and "4".
    /// </summary>
    private static IReadOnlyList<CysatorReadonlyMeasurement> ReadMeasurements(
        int index,
        CysatorSectionObservation section)
    {
        var rows = section.Entries.Where(entry =>
            (entry.Key is "wo" or "wy" or "w") &&
            entry.RawValue.Length > 0)
            .ToList();
        // With zero or one matching row, the richer single-measurement reading is used, which also
        // reads ob, pr and a result.
        if (rows.Count <= 1)
        {
            return new[] { ReadMeasurement(index, section) };
        }

        bool additional = CysatorSectionNames.IsDodatkowyObmiar(section.Name);
        // In multi-row mode, each measurement carries the whole entry list and no result value.
        return rows.Select(row => new CysatorReadonlyMeasurement(
                index,
                section.Name,
                additional,
                row.RawValue,
                section.Entries))
            .ToArray();
    }

    /// <summary>
    /// Builds one measurement whose expression is chosen by key priority, not entry order. The
    /// result comes from ww, or from il when ww is absent.
    /// </summary>
    private static CysatorReadonlyMeasurement ReadMeasurement(int index, CysatorSectionObservation section)
    {
        // FirstRaw returns only the first entry for each key. If the first wo entry is empty, a
        // later non-empty wo is ignored and the search moves on to wy.
        var expression = new[] { "wo", "wy", "w", "ob", "pr" }
            .Select(key => FirstRaw(section.Entries, key))
            .FirstOrDefault(raw => !string.IsNullOrEmpty(raw));
        var result = FirstRawAny(section.Entries, "ww", "il");
        if (expression is null)
        {
            // If none of the priority keys has a value, the first non-empty value under any key is
            // used. This is null when every value is empty.
            expression = FirstNonEmptyRaw(section.Entries);
        }

        return new CysatorReadonlyMeasurement(
            index,
            section.Name,
            CysatorSectionNames.IsDodatkowyObmiar(section.Name),
            expression,
            section.Entries,
            result);
    }

    /// <summary>
    /// The resource reference comes from key n, then from the section-name suffix (e.g. "RMS 12"
    /// gives "12"), then from id, nr or ns. Because ?? only skips null, an n key that is present
    /// but empty stops the fallback, and NormalizeRef then turns it into null.
    /// </summary>
    private static ResourceInputDraft ReadResourceInputDraft(int index, CysatorSectionObservation section) => new(
        index,
        section.Name,
        resourceRefRaw: NormalizeRef(FirstRawAny(section.Entries, "n") ?? SectionNumberSuffix(section.Name, "RMS") ??
                                     FirstRawAny(section.Entries, "id", "nr", "ns")),
        nz: FirstVector(section.Entries, "nz", 3, splitOnWhitespace: true),
        quantity: FirstColumnNumber(section.Entries, "il"),
        wa: CysatorStoredTabField.FromRaw(FirstRaw(section.Entries, "wa"), KeyPresent(section.Entries, "wa")),
        wb: CysatorStoredTabField.FromRaw(FirstRaw(section.Entries, "wb"), KeyPresent(section.Entries, "wb")),
        npRaw: FirstRaw(section.Entries, "np"),
        localType: FirstRawAny(section.Entries, "ty"),
        localName: FirstRawAny(section.Entries, "na"),
        localUnit: FirstRawAny(section.Entries, "jm"),
        localPrice: FirstColumnNumber(section.Entries, "ce"),
        opRaw: FirstRawAny(section.Entries, "op"));

    private static CysatorReadonlyResourceDictionaryEntry ReadDictionaryEntry(
        int index,
        CysatorSectionObservation section) => new(
        index,
        section.Name,
        type: FirstRaw(section.Entries, "ty"),
        name: FirstRaw(section.Entries, "na"),
        sourceId: FirstRaw(section.Entries, "id"),
        unit: FirstRaw(section.Entries, "jm"),
        catalogPrice: FirstColumnNumber(section.Entries, "ce"),
        purchasePrice: FirstColumnNumber(section.Entries, "cw"),
        quantity: FirstColumnNumber(section.Entries, "il"),
        kzRaw: FirstRaw(section.Entries, "kz"),
        prRaw: FirstRaw(section.Entries, "pr"));

    private static CysatorReadonlyMultipliers ReadMultipliers(int index, CysatorSectionObservation section) => new(
        index,
        section.Name,
        labor: FirstColumnNumber(section.Entries, "wr"),
        material: FirstColumnNumber(section.Entries, "wm"),
        equipment: FirstColumnNumber(section.Entries, "ws"));

    private static CysatorReadonlyOverhead ReadOverhead(int index, CysatorSectionObservation section)
    {
        // Splits na into a display name and an abbreviation. isVat is true only when the
        // abbreviation equals "V" exactly, compared ordinally and case-sensitively.
        SplitName(FirstRaw(section.Entries, "na"), KeyPresent(section.Entries, "na"),
            out var name, out var abbreviation);
        return new CysatorReadonlyOverhead(
            index,
            section.Name,
            name,
            abbreviation,
            FirstColumnNumber(section.Entries, "wa"),
            basisFlagsRaw: BasisFlagsRaw(section.Entries),
            isVat: abbreviation == "V",
            storedValue: FirstColumnNumberAny(section.Entries,
                "wn", "ko", "kw", "wk", "wv"));
    }

    /// <summary>
    /// For example, "Koszty\tKp" gives name "Koszty" and abbreviation "Kp", and extra tab fields
    /// are ignored. An empty raw value gives name "" and abbreviation null. A missing key leaves
    /// both null.
    /// </summary>
    private static void SplitName(
        string? raw,
        bool keyPresent,
        out string? name,
        out string? abbreviation)
    {
        name = abbreviation = null;
        if (!keyPresent || raw is null)
        {
            return;
        }

        var parts = raw.Split('\t');
        name = parts[0];
        if (parts.Length >= 2)
        {
            abbreviation = parts[1];
        }
    }

    /// <summary>
    /// For example, entries op=1 and nr=0 give "nr=0\top=1". The result is null when none of the
    /// flag keys is present, and an empty value still produces "key=".
    /// </summary>
    private static string? BasisFlagsRaw(IReadOnlyList<CysatorKeyValueObservation> entries)
    {
        var flags = new List<string>(OverheadFlagKeys.Length);
        foreach (var key in OverheadFlagKeys)
        {
            if (TryFirst(entries, key, out var raw))
            {
                flags.Add($"{key}={raw}");
            }
        }

        return flags.Count == 0 ? null : string.Join("\t", flags);
    }

    /// <summary>
    /// Takes the first key that exists in the entries, whatever its value, and returns Missing only
    /// when none of the keys appears.
    /// </summary>
    private static CysatorStoredNumberField FirstColumnNumberAny(
        IReadOnlyList<CysatorKeyValueObservation> entries,
        params string[] keys)
    {
        foreach (var key in keys)
        {
            if (KeyPresent(entries, key))
            {
                return FirstColumnNumber(entries, key);
            }
        }

        return CysatorStoredNumberField.Missing();
    }

    /// <summary>
    /// Distinguishes three outcomes: the key is absent (Missing), the value is empty (Empty, with
    /// the raw value kept), or otherwise the value and status of column 0 of the parsed tab field.
    /// </summary>
    private static CysatorStoredNumberField FirstColumnNumber(
        IReadOnlyList<CysatorKeyValueObservation> entries,
        string key)
    {
        if (!TryFirst(entries, key, out var raw))
        {
            return CysatorStoredNumberField.Missing();
        }

        var field = CysatorStoredTabField.FromRaw(raw, keyPresent: true);
        if (field.Status == CysatorStoredParseStatus.Empty)
        {
            return new CysatorStoredNumberField(raw, null, CysatorStoredParseStatus.Empty);
        }

        var parsed = field.NumberAt(0);
        return new CysatorStoredNumberField(raw, parsed.Value, parsed.Status);
    }

    private static CysatorStoredNumberVector FirstVector(
        IReadOnlyList<CysatorKeyValueObservation> entries,
        string key,
        int expectedSlots,
        bool splitOnWhitespace = false) =>
        CysatorStoredNumberVector.FromRaw(FirstRaw(entries, key), KeyPresent(entries, key),
            expectedSlots, splitOnWhitespace);

    /// <summary>
    /// Derives the scalar from an already parsed vector. The result is Missing when the key is
    /// absent, Empty when the raw value is "", and Unparsed when text is present but no slots came
    /// out; otherwise it takes slot 0's value and status.
    /// </summary>
    private static CysatorStoredNumberField FirstSlotOrEmpty(
        CysatorStoredNumberVector vector,
        string? raw,
        bool keyPresent) => !keyPresent || raw is null
        ? CysatorStoredNumberField.Missing()
        : raw.Length == 0
            ? new CysatorStoredNumberField(raw, null, CysatorStoredParseStatus.Empty)
            : vector.Numbers.Count == 0
                ? new CysatorStoredNumberField(raw, null, CysatorStoredParseStatus.Unparsed)
                : new CysatorStoredNumberField(raw, vector.Numbers[0].Value, vector.Numbers[0].Status);

    /// <summary>
    /// Reports the presence of a key even when its value is empty. Callers use this to tell Missing
    /// apart from Empty.
    /// </summary>
    private static bool KeyPresent(IReadOnlyList<CysatorKeyValueObservation> entries, string key)
    {
        foreach (var entry in entries)
        {
            if (entry.Key == key)
            {
                return true;
            }
        }

        return false;
    }

    private static string? FirstRaw(IReadOnlyList<CysatorKeyValueObservation> entries, string key) =>
        TryFirst(entries, key, out var raw) ? raw : null;

    /// <summary>
    /// Key order decides the result: the first listed key that appears wins, and an empty value
    /// still counts as a hit.
    /// </summary>
    private static string? FirstRawAny(IReadOnlyList<CysatorKeyValueObservation> entries, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (TryFirst(entries, key, out var raw))
            {
                return raw;
            }
        }

        return null;
    }

    private static string? FirstNonEmptyRaw(IEnumerable<CysatorKeyValueObservation> entries)
    {
        foreach (var entry in entries)
        {
            if (entry.RawValue.Length > 0)
            {
                return entry.RawValue;
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps only the part before the first tab, trimmed. For example, " 7\tcement" becomes "7",
    /// and a blank first field becomes null.
    /// </summary>
    private static string? NormalizeRef(string? raw)
    {
        if (raw is null)
        {
            return null;
        }

        var firstField = raw.Split('\t')[0].Trim();
        return firstField.Length == 0 ? null : firstField;
    }

    /// <summary>
    /// Requires the prefix followed by one space, compared ordinally. For example, ("RMS ZEST 4",
    /// "RMS ZEST") gives "4", while "RMSX 4" gives null.
    /// </summary>
    private static string? SectionNumberSuffix(string sectionName, string prefix)
    {
        if (!sectionName.StartsWith(prefix + " ", StringComparison.Ordinal))
        {
            return null;
        }

        var suffix = sectionName[(prefix.Length + 1)..].Trim();
        return suffix.Length == 0 ? null : suffix;
    }

    /// <summary>
    /// Linear scan where the first entry with a matching key wins, so later duplicates are
    /// invisible to every reader built on this method.
    /// </summary>
    private static bool TryFirst(IReadOnlyList<CysatorKeyValueObservation> entries, string key, out string raw)
    {
        foreach (var entry in entries)
        {
            if (entry.Key == key)
            {
                raw = entry.RawValue;
                return true;
            }
        }

        // On a miss, raw is set to an empty string, so callers must check the return value and not
        // treat raw as meaningful.
        raw = string.Empty;
        return false;
    }

    /// <summary>
    /// Local fields on the input take precedence. The matched dictionary entry only fills values
    /// that are still null.
    /// </summary>
    private static CysatorReadonlyResourceInput ResolveInput(
        ResourceInputDraft draft,
        IReadOnlyList<CysatorReadonlyResourceDictionaryEntry> dictionary)
    {
        var index = ResolveDictionaryIndex(draft.ResourceRefRaw, dictionary);
        var type = draft.LocalType;
        var name = draft.LocalName;
        var unit = draft.LocalUnit;
        // A local price whose status equals the enum's default value is treated as absent, so the
        // dictionary can supply a price.
        var price = draft.LocalPrice.Status == default ? null : draft.LocalPrice;

        if (index is int i)
        {
            type ??= dictionary[i].Type;
            name ??= dictionary[i].Name;
            unit ??= dictionary[i].Unit;
            // The dictionary purchase price is preferred. The catalog price is used when the
            // purchase price's status is the default value.
            price ??= dictionary[i].PurchasePrice.Status == default
                ? dictionary[i].CatalogPrice
                : dictionary[i].PurchasePrice;
        }

        return new CysatorReadonlyResourceInput(
            draft.SectionIndex,
            draft.SectionName,
            draft.ResourceRefRaw,
            index,
            type,
            name,
            draft.Nz,
            draft.Quantity,
            draft.Wa,
            draft.Wb,
            draft.NpRaw,
            unit,
            price,
            draft.OpRaw);
    }

    /// <summary>
    /// Tries three matches in order and returns the first hit: exact SourceId, then a dictionary
    /// section's "RMS ZEST" suffix, then a 1-based ordinal. For example, a ref of "3" with no id or
    /// suffix match resolves to index 2 when the dictionary has at least three entries.
    /// </summary>
    private static int? ResolveDictionaryIndex(
        string? raw,
        IReadOnlyList<CysatorReadonlyResourceDictionaryEntry> dictionary)
    {
        if (raw is null || raw.Length == 0 || dictionary.Count == 0)
        {
            return null;
        }

        // Compares ordinally and case-sensitively. When several entries share an id, the earliest
        // one wins.
        for (var i = 0; i < dictionary.Count; i++)
        {
            if (dictionary[i].SourceId == raw)
            {
                return i;
            }
        }

        for (var i = 0; i < dictionary.Count; i++)
        {
            if (SectionNumberSuffix(dictionary[i].SectionName, "RMS ZEST") == raw)
            {
                return i;
            }
        }

        // The ordinal fallback is converted to a zero-based index, and out-of-range numbers give
        // null.
        return TryIndex(raw, dictionary.Count, out var oneBased) ? oneBased - 1 : null;
    }

    /// <summary>
    /// Accepts only plain ASCII digits whose value falls in 1..count. For example, "0", "+2", " 2"
    /// and "12" with count 5 all fail.
    /// </summary>
    private static bool TryIndex(string raw, int count, out int oneBased)
    {
        oneBased = 0;
        if (raw.Length == 0 || count <= 0)
        {
            return false;
        }

        // Any sign, space or non-ASCII digit is rejected before parsing.
        foreach (var c in raw)
        {
            if (c is < '0' or > '9')
            {
                return false;
            }
        }

        // Guards against digit strings too large for int, such as "99999999999".
        if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out oneBased))
        {
            return false;
        }

        return oneBased >= 1 && oneBased <= count;
    }

    /// <summary>
    /// Mutable element holder used during the pass. Positions are appended to it until the next
    /// element header.
    /// </summary>
    private sealed class ElementDraft
    {
        public ElementDraft(
            int sectionIndex,
            string sectionName,
            string? sourceId,
            string? name,
            CysatorStoredNumberField wa,
            CysatorStoredNumberVector kn,
            CysatorStoredNumberField wn,
            CysatorStoredNumberVector wnVector)
        {
            SectionIndex = sectionIndex;
            SectionName = sectionName;
            SourceId = sourceId;
            Name = name;
            Wa = wa;
            Kn = kn;
            Wn = wn;
            WnVector = wnVector;
        }

        public int SectionIndex { get; }
        public string SectionName { get; }
        public string? SourceId { get; }
        public string? Name { get; }
        public CysatorStoredNumberField Wa { get; }
        public CysatorStoredNumberVector Kn { get; }
        public CysatorStoredNumberField Wn { get; }
        public CysatorStoredNumberVector WnVector { get; }
        public List<PositionDraft> Positions { get; } = new();

        /// <summary>
        /// Freezes the positions in their order of appearance, resolving each one's inputs against
        /// the final dictionary.
        /// </summary>
        public CysatorReadonlyElement Freeze(IReadOnlyList<CysatorReadonlyResourceDictionaryEntry> dictionary) => new(
            SectionIndex,
            SectionName,
            SourceId,
            Name,
            Wa,
            Kn,
            Wn,
            WnVector,
            Positions.Select(p => p.Freeze(dictionary)).ToArray());
    }

    /// <summary>
    /// Mutable position holder. Its Measurements and ResourceInputs lists fill up as later sections
    /// in its scope arrive.
    /// </summary>
    private sealed class PositionDraft
    {
        public PositionDraft(
            int sectionIndex,
            string sectionName,
            string? sourceId,
            string? name,
            string? quantityRaw,
            string? unit,
            string? unitPriceRaw,
            CysatorStoredCatalogBasis catalogBasis,
            CysatorStoredNumberVector kj,
            CysatorStoredNumberVector wn,
            CysatorStoredNumberField wa,
            string? opRaw,
            string? cjwRaw,
            CysatorStoredNumberField krn,
            string? nuRaw,
            string? mpnRaw,
            string? uwRaw,
            string? opnRaw,
            string? prnRaw = null)
        {
            SectionIndex = sectionIndex;
            SectionName = sectionName;
            SourceId = sourceId;
            Name = name;
            QuantityRaw = quantityRaw;
            Unit = unit;
            UnitPriceRaw = unitPriceRaw;
            CatalogBasis = catalogBasis;
            Kj = kj;
            Wn = wn;
            Wa = wa;
            OpRaw = opRaw;
            CjwRaw = cjwRaw;
            Krn = krn;
            NuRaw = nuRaw;
            MpnRaw = mpnRaw;
            UwRaw = uwRaw;
            OpnRaw = opnRaw;
            PrnRaw = prnRaw;
        }

        public int SectionIndex { get; }
        public string SectionName { get; }
        public string? SourceId { get; }
        public string? Name { get; }
        public string? QuantityRaw { get; }
        public string? Unit { get; }
        public string? UnitPriceRaw { get; }
        public CysatorStoredCatalogBasis CatalogBasis { get; }
        public CysatorStoredNumberVector Kj { get; }
        public CysatorStoredNumberVector Wn { get; }
        public CysatorStoredNumberField Wa { get; }
        public string? OpRaw { get; }
        public string? CjwRaw { get; }
        public CysatorStoredNumberField Krn { get; }
        public string? NuRaw { get; }
        public string? MpnRaw { get; }
        public string? UwRaw { get; }
        public string? OpnRaw { get; }
        public string? PrnRaw { get; }
        public List<CysatorReadonlyMeasurement> Measurements { get; } = new();
        public List<ResourceInputDraft> ResourceInputs { get; } = new();

        /// <summary>
        /// Passes the live Measurements list as is. Resource input drafts are resolved into
        /// finished inputs only at this point.
        /// </summary>
        public CysatorReadonlyPosition Freeze(IReadOnlyList<CysatorReadonlyResourceDictionaryEntry> dictionary) => new(
            SectionIndex,
            SectionName,
            SourceId,
            Name,
            QuantityRaw,
            Unit,
            UnitPriceRaw,
            CatalogBasis,
            Kj,
            Wn,
            Wa,
            OpRaw,
            Measurements,
            ResourceInputs.Select(r => ResolveInput(r, dictionary)).ToArray(),
            cjwRaw: CjwRaw,
            krn: Krn,
            nuRaw: NuRaw,
            mpnRaw: MpnRaw,
            uwRaw: UwRaw,
            opnRaw: OpnRaw,
            prnRaw: PrnRaw);
    }

    /// <summary>
    /// Holds an input's parsed fields until the dictionary is complete. The Local fields are merged
    /// with the dictionary entry in ResolveInput.
    /// </summary>
    private sealed class ResourceInputDraft
    {
        public ResourceInputDraft(
            int sectionIndex,
            string sectionName,
            string? resourceRefRaw,
            CysatorStoredNumberVector nz,
            CysatorStoredNumberField quantity,
            CysatorStoredTabField wa,
            CysatorStoredTabField wb,
            string? npRaw,
            string? localType,
            string? localName,
            string? localUnit,
            CysatorStoredNumberField localPrice,
            string? opRaw)
        {
            SectionIndex = sectionIndex;
            SectionName = sectionName;
            ResourceRefRaw = resourceRefRaw;
            Nz = nz;
            Quantity = quantity;
            Wa = wa;
            Wb = wb;
            NpRaw = npRaw;
            LocalType = localType;
            LocalName = localName;
            LocalUnit = localUnit;
            LocalPrice = localPrice;
            OpRaw = opRaw;
        }

        public int SectionIndex { get; }
        public string SectionName { get; }
        public string? ResourceRefRaw { get; }
        public CysatorStoredNumberVector Nz { get; }
        public CysatorStoredNumberField Quantity { get; }
        public CysatorStoredTabField Wa { get; }
        public CysatorStoredTabField Wb { get; }
        public string? NpRaw { get; }
        public string? LocalType { get; }
        public string? LocalName { get; }
        public string? LocalUnit { get; }
        public CysatorStoredNumberField LocalPrice { get; }
        public string? OpRaw { get; }
    }
}
