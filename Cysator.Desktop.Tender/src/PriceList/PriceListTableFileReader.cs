/*
 * Turns a price-table file's bytes into rows of cell strings. For CSV, the text is decoded first,
 * the separator is picked from the first line, and then one pass through a quote-aware state
 * machine splits fields and rows. For .xlsx, the first sheet's rows are read through the OpenXML
 * SDK, with shared strings resolved and cells placed by their column letters. Both readers drop
 * rows whose cells are all blank and leave ragged row lengths as they are.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Cysator.Desktop.PriceList;

/// <summary>Wiersze pliku tabeli cen: CSV (pola w cudzysłowach, separator <c>;</c> albo <c>,</c> — ten,
/// którego plik używa; UTF-8 albo windows-1250) i pierwszy arkusz pliku .xlsx (teksty wspólne i liczby
/// jako tekst). Puste wiersze są pomijane.</summary>
public static class PriceListTableFileReader
{
    public static IReadOnlyList<IReadOnlyList<string>> ReadCsv(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var text = Decode(bytes);
        // Chosen once for the whole file; the other candidate character is then ordinary field
        // text.
        var separator = Separator(text);
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // Inside quotes a doubled quote is a literal quote, and separators and line breaks
                // are kept as text. Example: a;"b;""c""" gives the fields a and b;"c".
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    field.Append(c);
                }
            }
            else if (c == '"')
            {
                // A quote outside quotes only switches state and is not kept, so it can open
                // quoting in the middle of a field, e.g. ab"c;d" gives abc;d.
                quoted = true;
            }
            else if (c == separator)
            {
                row.Add(field.ToString());
                field.Clear();
            }
            else if (c is '\r' or '\n')
            {
                // CR LF counts as one break; a lone CR or LF ends a row as well.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                EndRow(rows, row, field);
                row = [];
            }
            else
            {
                field.Append(c);
            }
        }

        // Closes the last row when the text does not end with a line break; after a trailing break
        // this adds a blank row, which EndRow drops.
        EndRow(rows, row, field);
        return rows;
    }

    public static IReadOnlyList<IReadOnlyList<string>> ReadExcel(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        using var document = SpreadsheetDocument.Open(new MemoryStream(bytes, writable: false), false);
        var workbook = document.WorkbookPart ?? throw new InvalidDataException("Brak skoroszytu w pliku .xlsx.");
        var sheet = workbook.Workbook?.Sheets?.Elements<Sheet>().FirstOrDefault();
        // A workbook with no sheets, or a sheet whose relationship is not a worksheet, yields no
        // rows instead of an error.
        if (sheet?.Id?.Value is not { } id || workbook.GetPartById(id) is not WorksheetPart part)
        {
            return [];
        }

        // Only the texts are kept, in table order, so a cell's shared-string index can select
        // directly from this array.
        var shared = workbook.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(s => s.InnerText).ToArray() ?? [];
        var rows = new List<IReadOnlyList<string>>();
        foreach (var source in part.Worksheet?.Descendants<Row>() ?? [])
        {
            var row = new List<string>();
            foreach (var cell in source.Elements<Cell>())
            {
                // Cells may skip empty columns; the reference puts each value back in its column.
                var column = cell.CellReference?.Value is { } reference ? ColumnIndex(reference) : row.Count;
                // Only pads forward: a cell whose column is not past the current row length (out
                // of order or repeated) is appended at the end.
                while (row.Count < column)
                {
                    row.Add(string.Empty);
                }

                row.Add(CellText(cell, shared));
            }

            // Same blank-row rule as EndRow for CSV.
            if (row.Any(v => v.Trim().Length > 0))
            {
                rows.Add(row);
            }
        }

        return rows;
    }

    private static string CellText(Cell cell, string[] shared)
    {
        var raw = cell.CellValue?.Text ?? string.Empty;
        if (cell.DataType?.Value == CellValues.SharedString)
        {
            // An index that does not parse or is out of range gives an empty cell rather than an
            // exception.
            return int.TryParse(raw, out var index) && index >= 0 && index < shared.Length ? shared[index] : string.Empty;
        }

        if (cell.DataType?.Value == CellValues.InlineString)
        {
            return cell.InlineString?.InnerText ?? string.Empty;
        }

        // Other types return the stored value text, so numbers come as written in the sheet XML
        // and dates as their serial numbers.
        return raw;
    }

    private static int ColumnIndex(string reference)
    {
        var index = 0;
        foreach (var c in reference.TakeWhile(char.IsLetter))
        {
            // Base-26 with A=1: for "AB12", A gives 1 and B gives 1*26+2=28, so the zero-based
            // column is 27.
            index = index * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
        }

        // A reference with no letters would give -1, so it is clamped to column 0.
        return Math.Max(0, index - 1);
    }

    private static void EndRow(List<IReadOnlyList<string>> rows, List<string> row, StringBuilder field)
    {
        row.Add(field.ToString());
        field.Clear();
        // Every cell of a row is checked, so a row with just one non-blank cell is kept.
        if (row.Any(v => v.Trim().Length > 0))
        {
            rows.Add(row);
        }
    }

    /// <summary>The separator the first line uses most, outside quotes; a tie goes to <c>;</c>.</summary>
    private static char Separator(string text)
    {
        // A quoted ";" or "," is not counted, and the scan stops at the first line break outside
        // quotes.
        int semicolons = 0, commas = 0;
        var quoted = false;
        foreach (var c in text)
        {
            if (c == '"')
            {
                quoted = !quoted;
            }
            else if (!quoted && c is '\r' or '\n')
            {
                break;
            }
            else if (!quoted && c == ';')
            {
                semicolons++;
            }
            else if (!quoted && c == ',')
            {
                commas++;
            }
        }

        // Example: a first line a,b;c has one of each, and the tie gives ';'.
        return commas > semicolons ? ',' : ';';
    }

    /// <summary>UTF-8 (with or without a byte order mark) when the bytes are valid UTF-8, else windows-1250.</summary>
    private static string Decode(byte[] bytes)
    {
        // The UTF-8 byte order mark is skipped so it does not end up at the start of the first
        // field.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        }

        try
        {
            // With throwOnInvalidBytes any malformed sequence raises an exception instead of being
            // replaced, which is what sends non-UTF-8 files to the code page branch; plain ASCII
            // decodes as UTF-8.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Code page 1250 is only available after the code-pages provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1250).GetString(bytes);
        }
    }
}
