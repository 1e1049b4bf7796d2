using System.Text;
using Cysator.Domain;

namespace Cysator.Import.Cysator;

/// <summary>
/// Writes an opened estimate file back in its own text format and encoding (windows-1250), with
/// the working copy's edits and only the sections the export kind keeps. Lines that are neither
/// edited nor dropped keep their source bytes and line endings, so the written file imports
/// again through <see cref="CysatorImportScaffold"/> with the edits.
/// </summary>
public static class CysatorTextExport
{
    public static byte[] Write(
        ReadOnlySpan<byte> source,
        CysatorExportKind kind,
        IReadOnlyList<WorkingLine>? lines,
        WorkingResourceEdits? resources)
    {
        // Decides per line from its section name (null before the first section) and its key (null
        // for section headers, bare and empty lines). Dropping a section header drops the section.
        Func<string?, string?, bool> keeps = kind switch
        {
            // The estimate without its bill of quantities: PRZEDMIAR and DODATKOWY OBMIAR sections
            // are dropped; each position keeps its quantity in "ob".
            CysatorExportKind.Estimate => (section, _) =>
                section is null || !CysatorSectionNames.IsMeasurement(section),
            CysatorExportKind.EstimateWithBillOfQuantities => (_, _) => true,
            // The bill of quantities keeps the header and preamble without the overhead rates "wn";
            // ELEMENT sections with id/na; POZYCJA sections with id/na/ob/jm and the catalog basis
            // "pd"; PRZEDMIAR and DODATKOWY OBMIAR sections whole. Prices (cj, wa, cjw...), RMS,
            // RMS ZEST, MNOŻNIKI RMS, NARZUTY, SUMA KONTROLNA and unknown sections are dropped.
            CysatorExportKind.BillOfQuantities => (section, key) =>
                section is null ? key != "wn"
                : CysatorSectionNames.IsElement(section) ? key is null or "id" or "na"
                : CysatorSectionNames.IsPozycja(section) ? key is null or "id" or "na" or "ob" or "jm" or "pd"
                : CysatorSectionNames.IsMeasurement(section),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Export kind is not defined."),
        };

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Characters the code page cannot hold throw instead of being written as '?'.
        var encoding = Encoding.GetEncoding(1250, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);

        // Lines are split as the importer splits them: on '\n', with one '\r' before it stripped,
        // sections counted from the headers (an exact header on line 1 is not a section) and
        // entries counted over the key=value lines of each section.
        var rows = new List<Row>();
        var sectionNames = new List<string>();
        var lastRowOfSection = new List<int>();
        var entryRows = new Dictionary<(int Section, int Entry), int>();
        var entry = 0;
        for (var start = 0; start < source.Length;)
        {
            var lf = source[start..].IndexOf((byte)'\n');
            var end = lf < 0 ? source.Length : start + lf;
            var contentEnd = lf >= 0 && end > start && source[end - 1] == (byte)'\r' ? end - 1 : end;
            var content = source[start..contentEnd].ToArray();
            var ending = source[contentEnd..(lf < 0 ? end : end + 1)].ToArray();
            start = lf < 0 ? source.Length : end + 1;

            var text = encoding.GetString(content);
            var row = new Row(content, ending, text, sectionNames.Count - 1);
            if (text.Length >= 2 && text[0] == '[' && text[^1] == ']'
                && !(rows.Count == 0 && text == CysatorImportScaffold.ExpectedHeader))
            {
                row.Section = sectionNames.Count;
                sectionNames.Add(text[1..^1]);
                lastRowOfSection.Add(rows.Count);
                entry = 0;
            }
            else if (text.Length > 0)
            {
                var separator = text.IndexOf('=');
                row.Key = separator >= 0 ? text[..separator] : null;
                if (row.Section >= 0)
                {
                    lastRowOfSection[row.Section] = rows.Count;
                    if (row.Key is not null)
                    {
                        entryRows[(row.Section, entry++)] = rows.Count;
                    }
                }
            }

            rows.Add(row);
        }

        var values = new Dictionary<int, string>();
        var added = new Dictionary<int, List<(string Key, string Value)>>();

        foreach (var line in lines ?? Array.Empty<WorkingLine>())
        {
            // Keys as CysatorPozycjaSemanticInterpreter maps them to the line's fields.
            EditField(line.SourceSectionIndex, line.Id, "id");
            EditField(line.SourceSectionIndex, line.Name, "na");
            EditField(line.SourceSectionIndex, line.Quantity, "ob");
            EditField(line.SourceSectionIndex, line.UnitPrice, "cj");
            EditField(line.SourceSectionIndex, line.Unit, "jm");
        }

        // Both maps are keyed by absolute section index. The price edit replaces the purchase
        // price "cw" when the RMS ZEST entry has one, else the catalog price "ce" (the grid shows
        // the same choice); the norm edit replaces "nz" of the RMS input.
        foreach (var (section, price) in resources?.ZestPrices ?? new Dictionary<int, string>())
        {
            CheckSection(section, CysatorSectionNames.IsRmsZest);
            SetFirstColumn(section, FirstEntryRow(section, "cw") ?? FirstEntryRow(section, "ce"), "ce", price);
        }

        foreach (var (section, norm) in resources?.Norms ?? new Dictionary<int, string>())
        {
            CheckSection(section, CysatorSectionNames.IsRmsInput);
            SetFirstColumn(section, FirstEntryRow(section, "nz"), "nz", norm);
        }

        var newline = rows.FirstOrDefault(r => r.Ending.Length > 0)?.Ending ?? "\r\n"u8.ToArray();
        using var output = new MemoryStream(source.Length + 256);
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var sectionName = row.Section < 0 ? null : sectionNames[row.Section];
            var kept = keeps(sectionName, null) && keeps(sectionName, row.Key);
            if (kept)
            {
                if (values.TryGetValue(i, out var value))
                {
                    // Single-byte code page: the key's byte length equals its character length.
                    output.Write(row.Content, 0, row.Key!.Length + 1);
                    output.Write(encoding.GetBytes(value));
                }
                else
                {
                    output.Write(row.Content);
                }

                output.Write(row.Ending);
            }

            // Added lines follow the section's last non-empty line. When that was the file's last
            // line without an ending, the ending moves to the end of the added lines.
            if (row.Section >= 0 && lastRowOfSection[row.Section] == i
                && keeps(sectionName, null) && added.TryGetValue(row.Section, out var additions))
            {
                var toWrite = additions.Where(a => keeps(sectionName, a.Key)).ToList();
                if (toWrite.Count > 0 && kept && row.Ending.Length == 0)
                {
                    output.Write(newline);
                }

                for (var a = 0; a < toWrite.Count; a++)
                {
                    output.Write(encoding.GetBytes(toWrite[a].Key + "=" + toWrite[a].Value));
                    output.Write(a == toWrite.Count - 1 && row.Ending.Length == 0 ? Array.Empty<byte>() : newline);
                }
            }
        }

        return output.ToArray();

        void EditField(int section, WorkingRawField field, string key)
        {
            if (!field.IsDirty)
            {
                return;
            }

            // A Missing field has no source line; once it got a value it is added to its section.
            if (field.Presence == WorkingFieldPresence.Missing)
            {
                CheckSection(section, CysatorSectionNames.IsPozycja);
                Add(section, key, field.CurrentRaw!);
                return;
            }

            values[EntryRow(section, field.SourceEntryIndex, field.SourceLineNumber)] = field.CurrentRaw!;
        }

        int EntryRow(int section, int? entryIndex, int? lineNumber)
        {
            if (entryIndex is { } e && entryRows.TryGetValue((section, e), out var row))
            {
                return row;
            }

            // Without an entry index the 1-based line number places the value, if it lies in the
            // same section.
            if (entryIndex is null && lineNumber is { } n && n <= rows.Count
                && rows[n - 1].Section == section && rows[n - 1].Key is not null)
            {
                return n - 1;
            }

            throw new InvalidOperationException(
                $"Edited value of section {section} (entry {entryIndex}, line {lineNumber}) is not in the source file.");
        }

        int? FirstEntryRow(int section, string key)
        {
            for (var e = 0; entryRows.TryGetValue((section, e), out var row); e++)
            {
                if (rows[row].Key == key)
                {
                    return row;
                }
            }

            return null;
        }

        // The edits hold the first tab column only (the grid edits that one); further columns of
        // the source value are kept. An edit that carries its own tabs replaces the whole value.
        void SetFirstColumn(int section, int? row, string key, string text)
        {
            if (row is not { } r)
            {
                Add(section, key, text);
                return;
            }

            var sourceValue = rows[r].Text[(rows[r].Key!.Length + 1)..];
            var tab = sourceValue.IndexOf('\t');
            values[r] = text.Contains('\t') || tab < 0 ? text : text + sourceValue[tab..];
        }

        void Add(int section, string key, string value)
        {
            if (!added.TryGetValue(section, out var list))
            {
                added[section] = list = new List<(string Key, string Value)>();
            }

            list.Add((key, value));
        }

        void CheckSection(int section, Func<string, bool> isKind)
        {
            if (section < 0 || section >= sectionNames.Count || !isKind(sectionNames[section]))
            {
                throw new InvalidOperationException(
                    $"Edit refers to section {section}, which the source file does not hold in that kind.");
            }
        }
    }

    private sealed class Row(byte[] content, byte[] ending, string text, int section)
    {
        public byte[] Content { get; } = content;
        public byte[] Ending { get; } = ending;
        public string Text { get; } = text;
        public int Section { get; set; } = section;
        public string? Key { get; set; }
    }
}
