/*
 * Renders the session summary as an in-memory A4 PDF. Render checks its inputs and has
 * SessionReportComposer build the text from the estimate, the calculation, the constructor's name
 * maps and the license number. WritePdf then draws that text: it splits it on line breaks, fits
 * each line to the page width through Wrap, and starts a new page whenever the baseline passes the
 * bottom margin.
 */
namespace Cysator.Reporting.Pdf;

using SkiaSharp;
using Cysator.Calculation;
using Cysator.Domain;
using Cysator.Reporting.Stored;

/// <summary>
/// Textual PDF renderer for the session summary / Raport roboczy.
/// </summary>
public sealed class PdfSessionReportRenderer : IReportRenderer
{
    /// <summary>
    /// Optional maps and license number, kept as given and passed to the composer on each Render
    /// call.
    /// </summary>
    private readonly IReadOnlyDictionary<int, string>? _catalogs;
    private readonly IReadOnlyDictionary<int, string>? _elements;
    private readonly string? _licenseNumber;

    /// <summary>Initializes the renderer; report text equals <see cref="SessionReportComposer"/>.</summary>
    /// <param name="catalogs">STABLE CYSATOR source id to Polish name for the WZORNIK catalog file.</param>
    /// <param name="elements">STABLE CYSATOR source id to Polish name for the WZORNIK element file.</param>
    /// <param name="licenseNumber">
    /// Decimal license number shown as the mandated provenance mark;
    /// null or non-positive shows nothing.
    /// </param>
    public PdfSessionReportRenderer(
        IReadOnlyDictionary<int, string>? catalogs = null,
        IReadOnlyDictionary<int, string>? elements = null,
        string? licenseNumber = null)
    {
        _catalogs = catalogs;
        _elements = elements;
        _licenseNumber = licenseNumber;
    }

    /// <inheritdoc />
    public string FormatName => "PDF";

    /// <inheritdoc />
    public ReportRenderOutcome Render(WorkingEstimate working, CalculationResult calculation)
    {
        ArgumentNullException.ThrowIfNull(working);
        ArgumentNullException.ThrowIfNull(calculation);

        var composition = SessionReportComposer.Compose(working, calculation, _catalogs, _elements, _licenseNumber);
        var content = WritePdf(composition.Text);
        return ReportRenderOutcome.RenderedFile(
            "PDF sesji jest w pamięci. Kwoty pochodzą z gotowego wyniku. To nie jest suma kosztorysu.",
            content);
    }

    private static byte[] WritePdf(string text)
    {
        using var stream = new MemoryStream();
        using var document = SKDocument.CreatePdf(stream);
        SKCanvas? canvas = null;
        SKFont? font = null;
        var y = 0f;

        // Opens a 595 by 842 point page and puts y on the first baseline: 48 points of top margin
        // plus the font size. It reads font, so it may run only after font is assigned.
        void Begin()
        {
            canvas = document.BeginPage(595, 842);
            y = 48 + font!.Size;
        }

        // Uses the default typeface if the family lookup returns null.
        using var typeface = SKTypeface.FromFamilyName("Segoe UI");
        font = new SKFont(typeface ?? SKTypeface.Default, 11);
        using var fontScope = font;
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // A 48-point margin on each side leaves 499 points of text width.
        var maxWidth = 595 - 96;
        var lineHeight = font.Size * 1.45f;
        Begin();
        foreach (var logicalLine in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            foreach (var line in Wrap(logicalLine, font, maxWidth))
            {
                // Checked before each line is drawn. At 11 points, baselines start at 59 and step
                // 15.95, so 47 lines fit on a page before y passes 794.
                if (y > 842 - 48)
                {
                    document.EndPage();
                    Begin();
                }
                canvas!.DrawText(line, 48, y, font, paint);
                y += lineHeight;
            }
        }
        // Ends the last page; Begin has opened one even when the text is empty.
        document.EndPage();
        document.Close();
        return stream.ToArray();
    }

    /// <summary>
    /// An empty line yields one empty string, so blank lines still move y down. A line that fits is
    /// returned whole. Otherwise the prefix shrinks one character at a time until it fits, breaks
    /// at its last space, and the rest is trimmed and wrapped again.
    /// </summary>
    private static IEnumerable<string> Wrap(string line, SKFont font, float maxWidth)
    {
        if (line.Length == 0) { yield return string.Empty; yield break; }
        var rest = line;
        while (rest.Length > 0)
        {
            if (font.MeasureText(rest) <= maxWidth) { yield return rest; yield break; }
            var fitted = rest.Length;
            while (fitted > 1 && font.MeasureText(rest[..fitted]) > maxWidth) fitted--;
            // Searches backward from index fitted - 1 across the whole fitted prefix; finding no
            // space, or one at index 0, cuts at the fitted length.
            var breakAt = rest.LastIndexOf(' ', fitted - 1, fitted);
            if (breakAt <= 0) breakAt = Math.Max(1, fitted);
            yield return rest[..breakAt].TrimEnd();
            rest = rest[breakAt..].TrimStart();
        }
    }
}
