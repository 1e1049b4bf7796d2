/*
 * Holds immutable records describing a stored text format. A tab field keeps the raw text of one
 * key, split into segments, and tags it as Missing, Empty, Present or MultipleValues; it can then
 * parse any segment as a number. A structural observation is a snapshot of a scanned file: header
 * marker, zip signature, line-ending kind, top-level key/values, and its sections in order. An
 * inventory is built from an observation, labels each section as "POZYCJA" or as having no
 * semantic interpreter, and can merge the latter into one diagnostic per distinct name.
 * Constructors copy incoming lists with ToArray, so later changes to the caller's list are not
 * seen.
 */
namespace Cysator.Domain;

public sealed class CysatorStoredTabField
{
    public static CysatorStoredTabField Missing() => new CysatorStoredTabField(null, [], CysatorStoredParseStatus.Missing);

    public CysatorStoredTabField(string? raw, IReadOnlyList<string> segments, CysatorStoredParseStatus status)
    {
        ArgumentNullException.ThrowIfNull(segments);
        // Missing means the key was absent, so raw text would contradict it; a present but blank
        // key is represented as Empty with "" instead.
        if (status == CysatorStoredParseStatus.Missing && raw is not null) throw new ArgumentException("Missing tab field cannot carry raw text.", nameof(raw));
        Raw = raw;
        Segments = segments.ToArray();
        Status = status;
    }

    public string? Raw { get; }
    public IReadOnlyList<string> Segments { get; }
    public CysatorStoredParseStatus Status { get; }
    public bool KeyPresent => Status != CysatorStoredParseStatus.Missing;

    public static CysatorStoredTabField FromRaw(string? raw, bool keyPresent) =>
        FromRaw(raw, keyPresent, false);

    public static CysatorStoredTabField FromRaw(string? raw, bool keyPresent, bool splitOnWhitespace)
    {
        if (!keyPresent) return Missing();
        // A null value is folded into Missing, so it cannot be told apart from an absent key.
        if (raw is null) return Missing();
        if (raw.Length == 0) return new CysatorStoredTabField(raw, [], CysatorStoredParseStatus.Empty);
        // Tabs take priority over whitespace splitting: "1\t2 3" gives ["1", "2 3"] even when
        // splitOnWhitespace is true. Split keeps empty pieces, so "a\t" yields two segments, "a"
        // and "".
        var segments = raw.IndexOf('\t') >= 0
            ? raw.Split('\t')
            : splitOnWhitespace ? SplitWhitespacePreservingThousands(raw) : [raw];
        var status = segments.Length > 1 ? CysatorStoredParseStatus.MultipleValues : CysatorStoredParseStatus.Present;
        return new CysatorStoredTabField(raw, segments, status);
    }

    private static string[] SplitWhitespacePreservingThousands(string raw)
    {
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the empty
        // pieces that runs of spaces would leave.
        var tokens = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length <= 1) return tokens;

        var merged = new List<string>();
        for (var index = 0; index < tokens.Length; index++)
        {
            var current = tokens[index];
            // Glues three-digit groups back onto an integer-looking token. "1 234 567 x" becomes
            // ["1234567", "x"], because "1234" still looks like an integer after the first merge.
            // "1 234,56" becomes "1234,56", and merging then stops because the comma makes the
            // result non-integer.
            while (index + 1 < tokens.Length &&
                   IsThousandsGroup(tokens[index + 1]) &&
                   LooksLikeIntegerPrefix(current))
            {
                current += tokens[index + 1];
                index++;
            }

            merged.Add(current);
        }

        return merged.ToArray();
    }

    private static bool LooksLikeIntegerPrefix(string token)
    {
        if (token.Length == 0) return false;
        // A leading minus is allowed, but a lone "-" is rejected by the next check.
        var index = token[0] == '-' ? 1 : 0;
        if (index >= token.Length) return false;
        for (; index < token.Length; index++)
        {
            if (token[index] is < '0' or > '9') return false;
        }
        return true;
    }

    private static bool IsThousandsGroup(string token)
    {
        if (token.Length < 3) return false;
        for (var index = 0; index < 3; index++)
        {
            if (token[index] is < '0' or > '9') return false;
        }
        // Accepts exactly three digits, or three digits, a comma or point, and at least one more
        // character. "234,5" passes, while "2345" and "234," fail.
        return token.Length == 3 || (token[3] is ',' or '.' && token.Length > 4);
    }

    public CysatorStoredNumberField NumberAt(int index)
    {
        if (Status == CysatorStoredParseStatus.Missing) return CysatorStoredNumberField.Missing();
        // An Empty field yields an Empty number that carries the raw text. An out-of-range index
        // on a present field yields a Missing number with no raw text.
        if (Status == CysatorStoredParseStatus.Empty || index < 0 || index >= Segments.Count)
            return new CysatorStoredNumberField(Status == CysatorStoredParseStatus.Empty ? Raw : null, null,
                Status == CysatorStoredParseStatus.Empty ? CysatorStoredParseStatus.Empty : CysatorStoredParseStatus.Missing);
        return CysatorStoredNumberParser.Parse(Segments[index], true);
    }
}

public sealed class CysatorStructuralObservation
{
    public CysatorStructuralObservation(bool HasHeaderMarker, bool IsZipSignature, CysatorLineEndingKind LineEndingKind,
        IReadOnlyList<CysatorSectionObservation> Sections, IReadOnlyList<CysatorKeyValueObservation>? TopLevelKeyValues = null)
    {
        ArgumentNullException.ThrowIfNull(Sections);
        HeaderPresent = HasHeaderMarker;
        LooksLikeZip = IsZipSignature;
        this.LineEndingKind = LineEndingKind;
        this.Sections = Sections.ToArray();
        // Names are kept in section order, including duplicates.
        SectionOrder = Sections.Select(s => s.Name).ToArray();
        // A null TopLevelKeyValues becomes an empty list rather than null.
        PreambleEntries = (TopLevelKeyValues ?? Array.Empty<CysatorKeyValueObservation>()).ToArray();
    }

    public bool HeaderPresent { get; }
    public bool LooksLikeZip { get; }
    public CysatorLineEndingKind LineEndingKind { get; }
    public IReadOnlyList<CysatorKeyValueObservation> PreambleEntries { get; }
    public IReadOnlyList<string> SectionOrder { get; }
    public IReadOnlyList<CysatorSectionObservation> Sections { get; }
    public static CysatorStructuralObservation Empty { get; } = new(false, false, CysatorLineEndingKind.None,
        Array.Empty<CysatorSectionObservation>(), Array.Empty<CysatorKeyValueObservation>());
}

public sealed class CysatorStructuralSectionInventory
{
    public CysatorStructuralSectionInventory(
        IReadOnlyList<CysatorStructuralSectionNote> notes,
        int pozycjaSectionCount,
        int noSemanticInterpreterSectionCount)
    {
        ArgumentNullException.ThrowIfNull(notes);
        // Only negativity is checked; the counts are not compared against the notes.
        if (pozycjaSectionCount < 0) throw new ArgumentOutOfRangeException(nameof(pozycjaSectionCount));
        if (noSemanticInterpreterSectionCount < 0) throw new ArgumentOutOfRangeException(nameof(noSemanticInterpreterSectionCount));
        Notes = notes.ToArray();
        PozycjaSectionCount = pozycjaSectionCount;
        NoSemanticInterpreterSectionCount = noSemanticInterpreterSectionCount;
    }

    public IReadOnlyList<CysatorStructuralSectionNote> Notes { get; }
    public int PozycjaSectionCount { get; }
    public int NoSemanticInterpreterSectionCount { get; }

    public static CysatorStructuralSectionInventory Build(CysatorStructuralObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        var notes = new List<CysatorStructuralSectionNote>(observation.Sections.Count);
        var pozycja = 0;
        var noSemantic = 0;
        for (var index = 0; index < observation.Sections.Count; index++)
        {
            var section = observation.Sections[index];
            // String == is an ordinal, case-sensitive comparison, so "pozycja" is counted as a
            // no-semantic section.
            var recognition = section.Name == "POZYCJA"
                ? CysatorStructuralSectionRecognition.PozycjaSemantic
                : CysatorStructuralSectionRecognition.NoSemanticInterpreter;
            if (recognition == CysatorStructuralSectionRecognition.PozycjaSemantic) pozycja++;
            else noSemantic++;
            // SectionIndex is the position in observation.Sections, so notes line up with
            // SectionOrder.
            notes.Add(new CysatorStructuralSectionNote(index, section.Name, section.Entries.Count, recognition));
        }
        return new CysatorStructuralSectionInventory(notes, pozycja, noSemantic);
    }

    /// <summary>
    /// Summary diagnostics: one note per distinct no-semantic section NAME,
    /// never one diagnostic per Entry. Sorted by name (ordinal).
    /// </summary>
    public IReadOnlyList<ImportDiagnostic> BuildNoSemanticSummaryDiagnostics()
    {
        if (NoSemanticInterpreterSectionCount == 0) return Array.Empty<ImportDiagnostic>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var note in Notes)
        {
            if (note.Recognition != CysatorStructuralSectionRecognition.NoSemanticInterpreter) continue;
            // TryGetValue leaves observed at 0 for a new name. For sections A, POZYCJA, B, A this
            // gives A=2 and B=1, so two diagnostics are produced, A before B.
            counts.TryGetValue(note.Name, out var observed);
            counts[note.Name] = observed + 1;
        }
        var diagnostics = new List<ImportDiagnostic>(counts.Count);
        // Ordinal ordering makes the output independent of dictionary enumeration order.
        foreach (var entry in counts.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            diagnostics.Add(new ImportDiagnostic(
                "CYSATOR_STRUCTURAL_SECTION_NO_SEMANTIC",
                $"Section '{entry.Key}' observed {entry.Value} time(s); no semantic interpreter — raw Entries retained.",
                entry.Key,
                null,
                null));
        }
        return diagnostics;
    }

    /// <summary>
    /// A shared instance with no notes, so BuildNoSemanticSummaryDiagnostics on it returns an empty
    /// list.
    /// </summary>
    public static CysatorStructuralSectionInventory Empty { get; } =
        new CysatorStructuralSectionInventory(Array.Empty<CysatorStructuralSectionNote>(), 0, 0);
}

public sealed class CysatorStructuralSectionNote
{
    public CysatorStructuralSectionNote(int sectionIndex, string name, int entryCount, CysatorStructuralSectionRecognition recognition)
    {
        // Rejects a negative index or entry count and a null name, so every note holds usable
        // values.
        if (sectionIndex < 0) throw new ArgumentOutOfRangeException(nameof(sectionIndex));
        ArgumentNullException.ThrowIfNull(name);
        if (entryCount < 0) throw new ArgumentOutOfRangeException(nameof(entryCount));
        SectionIndex = sectionIndex;
        Name = name;
        EntryCount = entryCount;
        Recognition = recognition;
    }

    public int SectionIndex { get; }
    public string Name { get; }
    public int EntryCount { get; }
    public CysatorStructuralSectionRecognition Recognition { get; }
}
