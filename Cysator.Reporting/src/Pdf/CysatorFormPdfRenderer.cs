namespace Cysator.Reporting.Pdf;

using SkiaSharp;
using Cysator.Reporting.Stored;

/// <summary>
/// Formatted (non-canonical) PDF output for an CYSATOR document, clearly marked as
/// not a Norm file. The text is the mandated
/// StoredCysatorFormReportFormatter layout; the PDF itself is presentation only and
/// never impersonates a .kt file. Deterministic for the same inputs; never
/// touches the OS default printer.
/// </summary>
public sealed class CysatorFormPdfRenderer
{
    /// <summary>Mandatory document-level line; identical on every page.</summary>
    public const string Disclaimer = "Zapis KT. To nie jest plik Normy. Suma kontrolna nie jest liczona. Odczyt w programie bierze dopisek CYSATOR z końca tego PDF.";

    /// <summary>
    /// Renders the mandated formatted text into a textual, A4 PDF byte stream.
    /// </summary>
    /// <param name="cysatorText">
    /// The StoredCysatorFormReportFormatter.Text output verbatim; never re-derived.
    /// </param>
    /// <param name="productName">Visible product name used in title and footer.</param>
    /// <param name="kindLabel">Form kind label, e.g. "Usuwanie".</param>
    /// <param name="licenseNumber">
    /// Decimal license number to show as "licencja nr N" in each running footer;
    /// null or non-positive shows nothing. Only a caller-verified
    /// license passes this.
    /// </param>
    /// <exception cref="ArgumentNullException">cysatorText is null.</exception>
    public byte[] Render(string cysatorText, string productName, string kindLabel, string? licenseNumber = null)
    {
        ArgumentNullException.ThrowIfNull(cysatorText);

        // A blank product name falls back to a fixed label, so the title, footer and metadata are
        // never empty.
        if (string.IsNullOrWhiteSpace(productName))
        {
            productName = "KT Kosztorysy";
        }

        if (kindLabel is null)
        {
            kindLabel = string.Empty;
        }

        using var stream = new MemoryStream();
        var metadata = new SKDocumentPdfMetadata
        {
            Title = productName + " — " + kindLabel,
            Author = productName,
            Subject = Disclaimer,
            Creator = productName,
        };

        using var document = SKDocument.CreatePdf(stream, metadata);
        using var typefaceSelection = StoredReportTypeface.Load();
        using var font = new SKFont(typefaceSelection.Typeface, size: 8f);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };

        var footerMark = ReportLicenseMark.Line(licenseNumber);
        // When a license line is printed, extra footer room is reserved so it clears the
        // page-number line: 42 points instead of 28.
        var footerReserve = footerMark is null ? 28f : 42f;

        const float contentBaseline = 40f;
        const float pageWidth = 595f;
        const float pageHeight = 842f;
        var lineHeight = font.Size * 1.35f;
        var maxWidth = pageWidth - 2 * 40f;
        // With 8-point text the line height is 10.8; (842 − 28 − 80) / 10.8 gives 67 lines per
        // page without a license line. At least one line is always kept.
        var linesPerPage = Math.Max(
            1,
            (int)((pageHeight - footerReserve - 2 * 40f) / lineHeight));

        // The header lines count against the first page's line budget, together with the wrapped
        // body.
        var lines = new List<string>
        {
            productName,
            kindLabel,
            Disclaimer,
            string.Empty,
        };

        foreach (var rawLine in cysatorText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            foreach (var wrapped in Wrap(rawLine, font, maxWidth))
            {
                lines.Add(wrapped);
            }
        }

        // This is a ceiling division: 135 lines at 67 per page gives 3 pages. Empty text still
        // yields one page.
        var totalPages = Math.Max(1, (lines.Count + linesPerPage - 1) / linesPerPage);

        for (var page = 0; page < totalPages; page++)
        {
            var canvas = document.BeginPage(pageWidth, pageHeight);
            var y = contentBaseline + font.Size;
            var start = page * linesPerPage;
            var end = Math.Min(lines.Count, start + linesPerPage);

            for (var index = start; index < end; index++)
            {
                // Blank lines are not drawn but still move y on, so spacing is kept.
                if (lines[index].Length > 0)
                {
                    canvas.DrawText(lines[index], 40f, y, font, paint);
                }

                y += lineHeight;
            }

            if (footerMark is not null)
            {
                canvas.DrawText(footerMark, 40f, pageHeight - 30f, font, paint);
            }

            canvas.DrawText(
                productName + " · strona " + (page + 1) + " / " + totalPages + " · nie jest plikiem Normy",
                40f,
                pageHeight - 16f,
                font,
                paint);

            document.EndPage();
        }

        document.Close();
        return stream.ToArray();
    }

    private static IEnumerable<string> Wrap(string line, SKFont font, float maxWidth)
    {
        if (line.Length == 0)
        {
            yield return string.Empty;
            yield break;
        }

        var rest = line;
        while (rest.Length > 0)
        {
            if (font.MeasureText(rest) <= maxWidth)
            {
                yield return rest;
                yield break;
            }

            var fitted = rest.Length;
            // At least one character is always kept, even when a single glyph is wider than the
            // line, so the loop cannot stall.
            while (fitted > 1 && font.MeasureText(rest[..fitted]) > maxWidth)
            {
                fitted--;
            }

            // The search covers only the fitted prefix. A space at index 0, or no space at all,
            // forces a hard break at the fitted width, so each pass shortens the text and the loop
            // ends.
            var breakAt = rest.LastIndexOf(' ', fitted - 1, fitted);
            if (breakAt <= 0)
            {
                breakAt = Math.Max(1, fitted);
            }

            yield return rest[..breakAt].TrimEnd();
            rest = rest[breakAt..].TrimStart();
        }
    }
}
