/*
 * Writes the PDF bytes into an in-memory stream, loads it with the Windows PDF API, then renders
 * each page to a bitmap and runs one OCR engine over it, collecting lines across pages in page
 * order.
 */
namespace Cysator.Desktop.Tender;

using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

/// <summary>
/// OCR fallback for scanned PDF documents using Windows.Media.Ocr: renders the first pages and
/// returns the recognised non-blank lines. Any failure other than cancellation yields an empty list.
/// </summary>
public static class PrzedmiarWindowsScan
{
    public static async Task<IReadOnlyList<string>> ReadLinesAsync(byte[] pdf, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        // Inputs under five bytes return an empty list before any engine or PDF object is created.
        if (pdf.Length < 5) return [];
        try
        {
            // Polish is tried first, then the user's profile languages; if neither gives an engine
            // the result is empty.
            OcrEngine? engine = OcrEngine.TryCreateFromLanguage(new Language("pl-PL"))
                                ?? OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine is null) return [];
            using var stream = new InMemoryRandomAccessStream();
            var writer = new DataWriter(stream);
            writer.WriteBytes(pdf);
            await writer.StoreAsync();
            // The stream is detached from the writer and rewound to position 0 so the PDF loader
            // reads the whole file from its start.
            writer.DetachStream();
            stream.Seek(0);
            var pdfDocument = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream);
            var lines = new List<string>();
            // Only the first 30 pages are rendered.
            for (uint index = 0; index < Math.Min(pdfDocument.PageCount, 30); index++)
            {
                // Checked once per page before rendering; the cancellation is rethrown by the
                // first catch instead of becoming an empty list.
                cancellationToken.ThrowIfCancellationRequested();
                using var page = pdfDocument.GetPage(index);
                using var rendered = new InMemoryRandomAccessStream();
                var options = new Windows.Data.Pdf.PdfPageRenderOptions
                {
                    DestinationWidth = 1600,
                    BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
                };
                await page.RenderToStreamAsync(rendered, options);
                rendered.Seek(0);
                var decoder = await BitmapDecoder.CreateAsync(rendered);
                using var frame = await decoder.GetSoftwareBitmapAsync();
                // A Bgra8 frame is used as is and ocrInput stays null; other pixel formats are
                // converted to premultiplied Bgra8, and that copy is disposed separately.
                using var ocrInput = frame.BitmapPixelFormat == BitmapPixelFormat.Bgra8
                    ? null
                    : SoftwareBitmap.Convert(frame, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
                var result = await engine.RecognizeAsync(ocrInput ?? frame);
                foreach (var line in result.Lines)
                    if (!string.IsNullOrWhiteSpace(line.Text)) lines.Add(line.Text);
            }
            return lines;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return []; }
    }
}
