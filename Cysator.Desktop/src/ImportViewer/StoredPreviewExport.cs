/*
 * Builds suggested export file names, renders a PDF or Excel report of the values read from a
 * file, and decides whether a chosen output path may be used. RenderPdf and RenderExcel both go
 * through Compose, which packs every argument into a StoredValueReportRequest with resource
 * details switched on. Compose hands that request to StoredValueReportComposer, and the resulting
 * document goes to a newly created renderer. IsSafeExportPath refuses blank paths, any .cysator
 * extension, and paths that resolve to the source file.
 */
using System.IO;
using Cysator.Domain;
using Cysator.Reporting.Stored;

namespace Cysator.Desktop.ImportViewer;

/// <summary>Eksport PDF/Excel wartości zapisanych z pliku oraz bezpieczeństwo ścieżek wyjścia.</summary>
public static class StoredPreviewExport
{
    public const string Disclaimer = "wartości z pliku — bez przeliczenia";

    /// <summary>
    /// Example: source "plan.cysator" gives "plan-wartosci-z-pliku.pdf"; a null source or one
    /// without a file name gives "kosztorys-wartosci-z-pliku.pdf".
    /// </summary>
    public static string SuggestedPdfName(string sourcePath) =>
        $"{SuggestedBase(sourcePath)}-wartosci-z-pliku.pdf";

    public static string SuggestedExcelName(string sourcePath) =>
        $"{SuggestedBase(sourcePath)}-wartosci-z-pliku.xlsx";

    /// <summary>Eksport nie może nadpisywać pliku wejściowego ani mieć rozszerzenia .cysator.</summary>
    public static bool IsSafeExportPath(string chosenPath, string? sourceCysatorPath)
    {
        if (string.IsNullOrWhiteSpace(chosenPath))
            return false;

        // The extension is checked before the source comparison, so a .cysator target is refused
        // even when no source path is known.
        if (LooksLikeCysator(chosenPath))
            return false;

        // With no source path there is nothing to overwrite, so any remaining non-.cysator path is
        // accepted.
        if (string.IsNullOrWhiteSpace(sourceCysatorPath))
            return true;

        return !PathsEqual(chosenPath, sourceCysatorPath);
    }

    public static StoredValueReportFile RenderPdf(
        CysatorReadonlyEstimate estimate,
        CysatorStructuralObservation observation,
        WorkingEstimate? working,
        string fileName,
        DateTimeOffset printedAt,
        string productName,
        StoredSessionOverlay? session = null,
        string? licenseNumber = null)
    {
        var document = Compose(estimate, observation, working, fileName, printedAt, productName, session, licenseNumber);
        return new PdfStoredValueReportRenderer().Render(document);
    }

    public static StoredValueReportFile RenderExcel(
        CysatorReadonlyEstimate estimate,
        CysatorStructuralObservation observation,
        WorkingEstimate? working,
        string fileName,
        DateTimeOffset printedAt,
        string productName,
        StoredSessionOverlay? session = null,
        string? licenseNumber = null)
    {
        var document = Compose(estimate, observation, working, fileName, printedAt, productName, session, licenseNumber);
        return new ExcelStoredValueReportRenderer().Render(document);
    }

    /// <summary>
    /// Compose is public so a caller can obtain the report document without rendering it; resource
    /// details are always requested.
    /// </summary>
    public static StoredValueReportDocument Compose(
        CysatorReadonlyEstimate estimate,
        CysatorStructuralObservation observation,
        WorkingEstimate? working,
        string fileName,
        DateTimeOffset printedAt,
        string productName,
        StoredSessionOverlay? session = null,
        string? licenseNumber = null) =>
        StoredValueReportComposer.Compose(new StoredValueReportRequest
        {
            Estimate = estimate,
            Observation = observation,
            Working = working,
            FileName = fileName,
            IncludeResourceDetails = true,
            PrintedAt = printedAt,
            ProductName = productName,
            Session = session,
            LicenseNumber = licenseNumber,
        });

    private static string SuggestedBase(string? sourcePath)
    {
        // A null source becomes an empty string, which has no file name, so it falls back to the
        // default base like a whitespace-only name does.
        var name = Path.GetFileNameWithoutExtension(sourcePath ?? string.Empty);
        return string.IsNullOrWhiteSpace(name) ? "kosztorys" : name;
    }

    /// <summary>
    /// Only the last extension is examined, case-insensitively: "X.CYSATOR" is caught, while
    /// "x.cysator.pdf" is not.
    /// </summary>
    public static bool LooksLikeCysator(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && Path.GetExtension(path).Equals(".cysator", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Paths are compared case-insensitively after full normalisation, so "a\..\X.cysator" and "x.cysator"
    /// count as the same file.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try
        {
            // GetFullPath resolves relative paths against the current working directory, so a
            // relative choice is compared as the file it would actually name.
            var fullLeft = Path.GetFullPath(left);
            var fullRight = Path.GetFullPath(right);
            return string.Equals(fullLeft, fullRight, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // If either path cannot be normalised, only the raw strings are compared, ignoring
            // case, so equivalent but differently written paths are not detected here.
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
