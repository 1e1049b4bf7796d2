/*
 * Runs a session calculation and turns the resulting session report into a view that holds a
 * status, display lines, the report text and the engine result. Present reads the VAT text first.
 * It refuses through SessionReportComposer when the text does not parse, and otherwise runs the L1
 * engine. PresentL2 runs the L2 engine with settings that are already prepared. FromEngine builds
 * the report twice, once through the text renderer and once through the composer, and keeps the
 * result only when both agree. Views built from refusals carry a null Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysator.Calculation;
using Cysator.Domain;
using Cysator.Reporting;

namespace Cysator.Desktop.ImportViewer;

public sealed class SessionCalculationView
{
    public SessionCalculationView(string status, IReadOnlyList<SessionLineDisplayRow> lines, string reportText, CalculationResult result)
    {
        Status = status;
        Lines = lines;
        ReportText = reportText;
        Result = result;
    }

    public string Status { get; }
    public IReadOnlyList<SessionLineDisplayRow> Lines { get; }
    public string ReportText { get; }
    public CalculationResult Result { get; }
}

public sealed class SessionLineDisplayRow
{
    public SessionLineDisplayRow(string summary)
    {
        Summary = summary;
    }

    public string Summary { get; }
}

public static class SessionCalculationPresenter
{
    public static SessionCalculationView Present(
        WorkingEstimate working, string vatText,
        IReadOnlyDictionary<int, string>? catalogs = null,
        IReadOnlyDictionary<int, string>? elements = null,
        string? licenseNumber = null)
    {
        // This overload passes null for both kpText and zText.
        return Present(working, null, null, vatText, catalogs, elements, licenseNumber);
    }

    public static SessionCalculationView Present(
        WorkingEstimate working, string? kpText, string? zText, string vatText,
        IReadOnlyDictionary<int, string>? catalogs = null,
        IReadOnlyDictionary<int, string>? elements = null,
        string? licenseNumber = null)
    {
        ArgumentNullException.ThrowIfNull(working);
        // Blank VAT text counts as valid and gives a null rate. Only text that fails to parse
        // refuses, and a refusal skips the engine entirely.
        if (!TryReadRate(vatText, "VAT", out var vat, out var problem))
        {
            return FromReport(SessionReportComposer.Refuse(working, problem, catalogs, elements, licenseNumber));
        }

        var settings = new CalculationSettings(vat);
        var result = new L1CalculationEngine().Calculate(working, settings);
        return FromEngine(working, result, catalogs, elements, licenseNumber);
    }

    public static SessionCalculationView Refuse(WorkingEstimate working, string engineReason,
        IReadOnlyDictionary<int, string>? catalogs = null,
        IReadOnlyDictionary<int, string>? elements = null,
        string? licenseNumber = null)
    {
        return FromReport(SessionReportComposer.Refuse(working, engineReason, catalogs, elements, licenseNumber));
    }

    public static SessionCalculationView PresentL2(
        WorkingEstimate working,
        CysatorReadonlyEstimate readonlyEstimate,
        L2CalculationSettings settings,
        IReadOnlyDictionary<int, string>? catalogs = null,
        IReadOnlyDictionary<int, string>? elements = null,
        string? licenseNumber = null)
    {
        ArgumentNullException.ThrowIfNull(working);
        ArgumentNullException.ThrowIfNull(readonlyEstimate);
        ArgumentNullException.ThrowIfNull(settings);
        // No rate text is parsed on this path, so the only refusals come from the engine result or
        // from a report mismatch.
        var result = new L2CalculationEngine().Calculate(working, readonlyEstimate, settings);
        return FromEngine(working, result, catalogs, elements, licenseNumber);
    }

    private static SessionCalculationView FromEngine(WorkingEstimate working, CalculationResult result,
        IReadOnlyDictionary<int, string>? catalogs, IReadOnlyDictionary<int, string>? elements, string? licenseNumber)
    {
        var outcome = new SessionTextReportRenderer(catalogs, elements, licenseNumber).Render(working, result);
        var report = SessionReportComposer.Compose(working, result, catalogs, elements, licenseNumber);
        // The renderer's message must match the composed report text exactly. If rendering fails
        // or any character differs, the view gets a fixed failure status, no lines and a null
        // result, so a result is never paired with a report that does not match.
        if (!outcome.IsRendered || outcome.Message != report.Text)
        {
            return FromReport(new SessionReport("Raport sesji nie został utworzony.", System.Array.Empty<string>(), null));
        }

        return FromReport(report, result);
    }

    /// <summary>
    /// The result defaults to null, which is what refusal and failure views carry.
    /// </summary>
    private static SessionCalculationView FromReport(SessionReport report, CalculationResult? result = null)
    {
        var lines = report.Lines.Select(line => new SessionLineDisplayRow(line)).ToArray();
        return new SessionCalculationView(report.Status, lines, report.Text, result);
    }

    /// <summary>
    /// Null or whitespace text returns true with a null rate, meaning the rate was not given. Text
    /// is parsed with 2 passed to CysatorNumericContract.Parse. A refused or missing token returns
    /// false, with the problem text built by L1CalculationEngine for the given name.
    /// </summary>
    public static bool TryReadRate(string? text, string name, out decimal? rate, out string? problem)
    {
        rate = null;
        problem = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var token = CysatorNumericContract.Parse(text, 2);
        if (token.IsRefused || token.IsMissing)
        {
            problem = L1CalculationEngine.InvalidRateReason(name);
            return false;
        }

        rate = token.Value;
        return true;
    }
}
