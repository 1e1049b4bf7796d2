using Cysator.Calculation;
using Cysator.Domain;

namespace Cysator.Desktop.Tender;

/// <summary>
/// Wyceniacz jako praca — kolejka przedmiarów: nie "jeden plik na raz", lecz wiele naraz, na tym
/// samym wzorcu i ze wspólnym budżetem modelu. Kolejka przyjmuje przedmiary bez pytania o limit,
/// a każdy przechodzi przez to samo.
///
/// Bez UI; rejestr zapisuje wywołujący (wzorzec `…Workbench.Serialize` w tej bazie).
/// </summary>
public static partial class PrzedmiarBatchQuote
{
    /// <summary>Wspólny budżet modelu na całe zadanie — jedna pula dla wszystkich plików, by seria
    /// nie mogła przez to obejść limitu pojedynczej wyceny.</summary>
    private sealed class Budget(int left)
    {
        /// <summary>
        /// Takes one unit from the pool shared by every file of the run; once it reaches zero (or
        /// started at zero or below) every later request is refused.
        /// </summary>
        public bool TryTake()
        {
            if (left <= 0)
                return false;
            left--;
            return true;
        }
    }

    public sealed record PdfFile(string Name, byte[] Bytes);

    public sealed record FileOutcome(string Name, int Positions, int Priced, int FromLibrary,
        int NewRules, int AiAsked, int AiPriced, int Refused, decimal? Netto, decimal? Brutto,
        byte[]? Cysator, string Note);

    public sealed record Report(IReadOnlyList<FileOutcome> Files, int LibraryCount);

    public static async Task<Report> RunAsync(IReadOnlyList<PdfFile> files,
        LearnedQuoteLibrary library,
        Func<string, string, CancellationToken, Task<decimal?>> askAi, int aiBudget,
        CancellationToken cancellationToken, decimal? vatPercent = null, decimal? kpPercent = null,
        decimal? zPercent = null, decimal? kzPercent = null,
        Func<string, string, CancellationToken, Task<PrzedmiarAiHit>>? askHit = null,
        Func<byte[], CancellationToken, Task<IReadOnlyList<string>>>? readScan = null,
        QuoteCalcMode mode = QuoteCalcMode.Wzorcowa,
        int? secondVatFromPosition = null, decimal? secondVatPercent = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(library);
        var budget = new Budget(aiBudget);
        var outcomes = new List<FileOutcome>(files.Count);
        foreach (var file in files)
        {
            // Cancellation is checked before each file, so a cancelled run stops between files
            // rather than producing an outcome for the next one.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Rows come from the PDF text layer first; only when that yields no rows at all
                // and a scan reader was supplied does the OCR path run.
                var rows = PrzedmiarBillReader.Read(TenderPdfPigReader.ReadLayout(file.Bytes)).ToList();
                // Skan bez warstwy tekstu: wiersze z odczytu OCR; budżet i pamięć te same
                // co dla warstwy tekstu.
                if (rows.Count == 0 && readScan != null)
                    rows = PrzedmiarOcrBill.Read(await readScan(file.Bytes, cancellationToken).ConfigureAwait(false)).ToList();
                // The same Budget instance is passed for every file, so later files get only what
                // earlier files left unused.
                outcomes.Add(await QuoteLinesAsync(file.Name, rows, library, askAi, budget,
                    cancellationToken, vatPercent, kpPercent, zPercent, kzPercent, askHit, mode,
                    secondVatFromPosition, secondVatPercent).ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The caller's cancellation is rethrown so it ends the whole run instead of being
                // recorded as one failed file by the catch below; a source's own timeout is one.
                throw;
            }
            catch (Exception ex)
            {
                // Jeden zły plik nie wywraca serii: kwit, i wycena idzie dalej.
                outcomes.Add(new FileOutcome(file.Name, 0, 0, 0, 0, 0, 0, 0, null, null, null, ex.Message));
            }
        }
        // The library count is read after all files, so it includes whatever the run added.
        return new Report(outcomes, library.Count);
    }

    /// <summary>Same pozycje, bez warstwy tekstu: CSV/arkusz zamiast PDF-a. Te same
    /// filtry/budżet/pamięć co ścieżka pliku — jeden potok, różne narzędzie odczytu.</summary>
    public static async Task<FileOutcome> QuoteLinesAsync(string name,
        IReadOnlyList<PrzedmiarBillLine> rows, LearnedQuoteLibrary library,
        Func<string, string, CancellationToken, Task<decimal?>> askAi, int aiBudget,
        CancellationToken cancellationToken, decimal? vatPercent = null, decimal? kpPercent = null,
        decimal? zPercent = null, decimal? kzPercent = null,
        Func<string, string, CancellationToken, Task<PrzedmiarAiHit>>? askHit = null,
        QuoteCalcMode mode = QuoteCalcMode.Wzorcowa,
        int? secondVatFromPosition = null, decimal? secondVatPercent = null)
        => await QuoteLinesAsync(name, rows, library, askAi, new Budget(aiBudget),
            cancellationToken, vatPercent, kpPercent, zPercent, kzPercent, askHit, mode,
            secondVatFromPosition, secondVatPercent).ConfigureAwait(false);

    /// <summary>
    /// A remembered price replaces the basis code, components and market-rule flag, so the line
    /// carries only the library price and is marked as coming from the library.
    /// </summary>
    private static PrzedmiarBillLine Remembered(PrzedmiarBillLine line, decimal price)
        => line with
        {
            UnitPriceNet = price,
            BasisCode = null,
            Components = null,
            MarketRule = false,
            FromLibrary = true
        };

}
