using Cysator.Domain;

namespace Cysator.Reporting;

/// <summary>
/// Textual report for the current in-memory session only.
/// </summary>
public sealed class SessionReport
{
    /// <param name="licenseLine">Printed license line (with prefix), or null for a blank number.</param>
    public SessionReport(
        string status,
        IReadOnlyList<string> lines,
        string? licenseLine = null)
    {
        Status = status;
        Lines = lines;
        // A blank licence line is normalised to null, and any other value is trimmed. The Text
        // property therefore needs only a null check.
        LicenseLine = string.IsNullOrWhiteSpace(licenseLine) ? null : licenseLine.Trim();
    }

    public string Status { get; }
    public IReadOnlyList<string> Lines { get; }
    public string? LicenseLine { get; }

    public string Text
    {
        get
        {
            // When there are no lines, the text is just the status with no trailing newline.
            var body = Lines.Count == 0
                ? Status
                : Status + Environment.NewLine + string.Join(Environment.NewLine, Lines);
            // The licence line, when present, always comes first, above the status.
            return LicenseLine is null ? body : LicenseLine + Environment.NewLine + body;
        }
    }
}

/// <summary>
/// Produces the session report text only; it performs no file I/O.
/// </summary>
public sealed class SessionTextReportRenderer : IReportRenderer
{
    private readonly IReadOnlyDictionary<int, string>? _catalogs;
    private readonly IReadOnlyDictionary<int, string>? _elements;
    private readonly string? _licenseNumber;

    public SessionTextReportRenderer(
        IReadOnlyDictionary<int, string>? catalogs = null,
        IReadOnlyDictionary<int, string>? elements = null,
        string? licenseNumber = null)
    {
        _catalogs = catalogs;
        _elements = elements;
        _licenseNumber = licenseNumber;
    }

    public string FormatName => "Sesja";

    public ReportRenderOutcome Render(WorkingEstimate working, Cysator.Calculation.CalculationResult calculation)
    {
        ArgumentNullException.ThrowIfNull(working);
        ArgumentNullException.ThrowIfNull(calculation);

        // Compose reports a line-count mismatch as a refusal text instead of throwing, so this
        // result is always marked as rendered.
        return ReportRenderOutcome.Rendered(
            SessionReportComposer.Compose(working, calculation, _catalogs, _elements, _licenseNumber).Text);
    }
}
