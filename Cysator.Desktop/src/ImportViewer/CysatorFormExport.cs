namespace Cysator.Desktop.ImportViewer;

using System.Text;
using Cysator.Domain;

/// <summary>
/// CYSATOR text export rendered to PDF with the .cysator bytes appended, acceptance of
/// opened files (plain .cysator or a PDF carrying one) and save-path safety.
/// </summary>
public static class CysatorFormExport
{
    /// <summary>
    /// Renders the CYSATOR text export (code page 1250) to PDF, optionally styled and
    /// preceded by the offer cover, and appends the .cysator bytes to the PDF.
    /// </summary>
    public static byte[] WritePdf(
        ReadOnlySpan<byte> source,
        CysatorExportKind kind,
        IReadOnlyList<WorkingLine>? lines,
        string productName,
        string? licenseNumber = null,
        WorkingResourceEdits? resources = null,
        OfferCover? cover = null,
        PrintStyle? printStyle = null)
    {
        // The CYSATOR text is produced once and the same bytes feed both the rendered text and the
        // appended payload.
        var cysator = global::Cysator.Import.Cysator.CysatorTextExport.Write(source, kind, lines, resources);
        // Code page 1250 is not built into .NET; registering the provider first makes
        // GetEncoding(1250) work. Registering again is harmless.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var text = Encoding.GetEncoding(1250).GetString(cysator);
        if (printStyle is not null)
        {
            text = QuoteWorkshop.ApplyPrintStyle(text, printStyle);
        }

        // An empty cover text means no cover, so the PDF then starts directly with the export
        // text.
        var coverText = OfferCover.Format(cover, KindLabel(kind));
        if (coverText.Length > 0)
        {
            text = coverText + "\n\n" + text;
        }

        var pdf = new global::Cysator.Reporting.Pdf.CysatorFormPdfRenderer().Render(
            text,
            string.IsNullOrWhiteSpace(productName) ? "KT Kosztorysy" : productName,
            KindLabel(kind),
            licenseNumber);
        // Appending after rendering lets TryAcceptOpenedBytes pull the .cysator back out of a PDF
        // saved here.
        return global::Cysator.Import.Cysator.CysatorPdfPayload.Append(pdf, cysator);
    }

    /// <summary>
    /// "Kosztorys" / "Kosztorys + Przedmiar" / "Przedmiar" — the kind wording shown
    /// on the PDF and the offer cover.
    /// </summary>
    public static string KindLabel(CysatorExportKind kind) =>
        kind switch
        {
            CysatorExportKind.Estimate => "Kosztorys",
            CysatorExportKind.EstimateWithBillOfQuantities => "Kosztorys + Przedmiar",
            CysatorExportKind.BillOfQuantities => "Przedmiar",
            _ => throw new ArgumentOutOfRangeException(
                nameof(kind),
                kind,
                "Export kind is not defined."),
        };

    public const string PdfHasNoCysatorMessage =
        "Ten PDF nie ma zapisu CYSATOR programu KT. Otwieramy tylko PDF zapisany tutaj.";

    /// <summary>
    /// Non-PDF bytes are taken as .cysator as they are; a PDF must carry an appended
    /// .cysator within the size limit. Produces a friendly refusal, never a throw.
    /// </summary>
    public static bool TryAcceptOpenedBytes(
        ReadOnlySpan<byte> file,
        out byte[] cysator,
        out string? error)
    {
        // Anything not recognised as PDF is accepted unchecked as .cysator content.
        if (!global::Cysator.Import.Cysator.CysatorPdfPayload.LooksLikePdf(file))
        {
            cysator = file.ToArray();
            error = null;
            return true;
        }

        if (!global::Cysator.Import.Cysator.CysatorPdfPayload.TryExtract(file, out cysator))
        {
            error = PdfHasNoCysatorMessage;
            return false;
        }

        // 64 MiB cap (64 × 1024 × 1024) on the extracted payload; on refusal cysator is reset to empty
        // so callers never see oversized bytes.
        if (cysator.Length > Documents.CysatorImportBoundedRead.MaxSourceCysatorBytes)
        {
            cysator = Array.Empty<byte>();
            error = "Dopisek CYSATOR w PDF przekracza limit " + Documents.CysatorImportBoundedRead.MaxSourceCysatorBytes + " bajtów.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// "kosztorys", "kosztorys-przedmiar", "przedmiar" — the single source of these
    /// three spellings for every produced file name.
    /// </summary>
    private static string FileToken(CysatorExportKind kind) =>
        kind switch
        {
            CysatorExportKind.Estimate => "kosztorys",
            CysatorExportKind.EstimateWithBillOfQuantities => "kosztorys-przedmiar",
            CysatorExportKind.BillOfQuantities => "przedmiar",
            _ => throw new ArgumentOutOfRangeException(
                nameof(kind),
                kind,
                "Export kind is not defined."),
        };

    /// <summary>
    /// Base name all suggested saves share: source stem + export kind, e.g.
    /// "mostek-kosztorys"; the kind token alone when there is no source stem.
    /// </summary>
    private static string SuggestedBody(string sourcePath, CysatorExportKind kind)
    {
        var token = FileToken(kind);
        // A null or empty path gives an empty stem, so the name falls back to the kind token, e.g.
        // "przedmiar.cysator".
        var stem = Path.GetFileNameWithoutExtension(sourcePath ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(stem))
            return stem + "-" + token;

        return token;
    }

    /// <summary>Suggested .cysator save target — kind-aware, never the PDF name.</summary>
    public static string SuggestedCysatorName(string sourcePath, CysatorExportKind kind) =>
        SuggestedBody(sourcePath, kind) + ".cysator";

    /// <summary>Suggested PDF save target — same source-derived body.</summary>
    public static string SuggestedPdfName(string sourcePath, CysatorExportKind kind) =>
        SuggestedBody(sourcePath, kind) + ".pdf";

    /// <summary>
    /// One source of truth for chosen-save-path safety:
    /// wrong extension always refused; never overwrite the open file.
    /// </summary>
    public static bool IsSafeSavePath(string? chosenPath, string? openPath, bool cysatorFile) =>
        TryExplainSavePath(chosenPath, openPath, cysatorFile, out _);

    /// <inheritdoc cref="IsSafeSavePath"/>
    public static bool TryExplainSavePath(
        string? chosenPath,
        string? openPath,
        bool cysatorFile,
        out string? refusal)
    {
        refusal = null;
        if (string.IsNullOrWhiteSpace(chosenPath))
        {
            refusal = "Odmowa zapisu: brak ścieżki pliku.";
            return false;
        }

        // Extension match is case-insensitive, so ".CYSATOR" counts as an .cysator path.
        var isCysatorPath = Path.GetExtension(chosenPath).Equals(".cysator", StringComparison.OrdinalIgnoreCase);
        // Refuses both directions: an .cysator save without the extension, and a PDF save onto an .cysator
        // name.
        if (cysatorFile != isCysatorPath)
        {
            refusal = cysatorFile
                ? "Odmowa zapisu: plik CYSATOR musi mieć rozszerzenie .cysator."
                : "Odmowa zapisu: PDF nie może zastąpić pliku .cysator.";
            return false;
        }

        // With no open file there is nothing to overwrite, so a correct extension is enough.
        if (string.IsNullOrWhiteSpace(openPath))
            return true;

        try
        {
            // Full paths are compared so relative or dotted forms of the open file are still
            // caught; case is ignored.
            if (string.Equals(
                    Path.GetFullPath(chosenPath),
                    Path.GetFullPath(openPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                refusal = "Odmowa zapisu: nie wolno nadpisać otwartego pliku.";
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            // When a path cannot be normalised, only a literal case-insensitive match is refused
            // and the save is otherwise allowed.
            if (string.Equals(chosenPath, openPath, StringComparison.OrdinalIgnoreCase))
            {
                refusal = "Odmowa zapisu: nie wolno nadpisać otwartego pliku.";
                return false;
            }

            return true;
        }
    }
}
