/*
 * Supplies the fixed texts and small decision rules for the stored-value preview, so that
 * visibility, status line, tooltip and description width can be computed without a running UI
 * application. ShowEmptyState and ShowDetailPanels are exact opposites of the same flag.
 * StatusLine picks the status text. StatusTooltip joins the two notes, and
 * DescriptionAllocatedWidth derives the description column width from the window width and the
 * StoredPreviewGridLayout constants.
 */
namespace Cysator.Desktop.ImportViewer;

/// <summary>
/// Tekst i reguły UI podglądu zapisanych wartości — bezpieczne w testach bez Avalonia.Application.
/// </summary>
public static class StoredPreviewChrome
{
    public const string EmptyMessage = "Otwórz plik CYSATOR albo PDF zapisany w KT, aby zobaczyć kosztorys";

    public const string EmptyStatus = "Brak otwartego pliku.";

    public const string FileNote =
        "Wartości z pliku — bez przeliczenia. " +
        "Edycja na / jm / ob nie zmienia sum ani R/M/S z pliku.";

    public const string MethodNote =
        "L1: wartość = ob×cj (Kp/Z już w cj). " +
        "L2: z nakładów, metoda kosztów jednostkowych (E2-14). " +
        "Wynik tylko w sesji.";

    private const double WidthReservedOutsideDescription = StoredPreviewGridLayout.WindowChromeWidth;

    private const double FixedWidthTotal = StoredPreviewGridLayout.FixedL1ColumnsWidth;

    private const double MinDescriptionWidth = StoredPreviewGridLayout.DescriptionMinWidth;

    private const double MaxDescriptionWidth = StoredPreviewGridLayout.DescriptionMaxWidth;

    public static bool ShowEmptyState(bool hasStoredPreview) => !hasStoredPreview;

    public static bool ShowDetailPanels(bool hasStoredPreview) => hasStoredPreview;

    public static string StatusLine(
        bool hasStoredPreview,
        bool fileReadError,
        string message)
    {
        // A read error outranks the preview flag: the caller's message is used if it has
        // non-whitespace text, otherwise a generic read-error text.
        if (fileReadError)
            return !string.IsNullOrWhiteSpace(message) ? message : "Błąd odczytu pliku.";

        // Without a loaded preview any message is ignored and EmptyStatus is shown.
        if (!hasStoredPreview)
            return EmptyStatus;

        return !string.IsNullOrWhiteSpace(message) ? message : EmptyStatus;
    }

    public static string StatusTooltip(bool hasStoredPreview, string? sessionStatus)
    {
        var baseNote =
            FileNote + " " + MethodNote;
        // The session status is appended only while a preview is loaded and the status has text;
        // otherwise the result is just the two notes joined by a space.
        return hasStoredPreview && !string.IsNullOrWhiteSpace(sessionStatus)
            ? $"{baseNote} {sessionStatus}"
            : baseNote;
    }

    /// <summary>
    /// Whatever width is left after the window chrome and the fixed columns goes to the
    /// description, clamped to its range. A window too narrow for the fixed columns yields a
    /// negative difference, which clamps to the minimum.
    /// </summary>
    public static double DescriptionAllocatedWidth(double windowWidth) =>
        Math.Clamp(windowWidth - WidthReservedOutsideDescription - FixedWidthTotal, MinDescriptionWidth, MaxDescriptionWidth);
}
