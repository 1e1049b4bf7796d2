using Cysator.Domain;
using Cysator.Import.Cysator;
using Cysator.Desktop.PriceList;

namespace Cysator.Desktop.Tender;

/// <summary>
/// Вытягивает позиции из одного файла вложения тендера — PDF по шаблону, таблицу ли, архив или сами
/// расчёты, — опираясь на уже готовые средства: <see cref="TenderPayload"/> отличает файл по сигнатуре,
/// <see cref="PriceListTableFileReader"/> читает таблицы, <see cref="ICysatorImporter"/> — расчёты.
///
/// Сбои здесь — не исключения. Скачанный файл бывает чем угодно: битый архив, PDF без текстового слоя,
/// файл, который вовсе не тот, чем кажется. Исключение, брошенное наружу этого разбора, валило бы проход
/// по всему тендеру. Любой сбой ловится и уезжает на результат документа как
/// <see cref="TenderExtractResult.FailureReason"/>, а наружу извлечение не вылетает.
/// </summary>
public static class TenderDocumentExtractor
{
    public static TenderExtractResult Extract(byte[] bytes, string fileName, TenderDocumentRecord document, ICysatorImporter importer)
    {
        // These checks sit outside the try, so bad arguments throw to the caller instead of
        // becoming a failure reason. A ZIP entry with a blank name throws here and is caught by
        // the per-entry catch in the archive branch.
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(importer);

        try
        {
            return ExtractCore(bytes, fileName, document, importer);
        }
        catch (Exception ex)
        {
            return Failed(ex);
        }
    }

    private static TenderExtractResult ExtractCore(byte[] bytes, string fileName, TenderDocumentRecord document, ICysatorImporter importer)
    {
        // The declared name is passed along with the content. A PDF whose signature is not
        // recognised can still be read later through its .pdf extension.
        var kind = TenderPayload.Detect(bytes, declaredName: fileName);

        // These kinds yield an empty result with no failure reason, so a caller cannot tell them
        // apart from a file that simply had no rows.
        if (kind is TenderPayloadKind.DocCompound or TenderPayloadKind.Unknown)
            return new TenderExtractResult([]);

        if (kind == TenderPayloadKind.Zip)
        {
            var rows = new List<TenderExtractedRow>();
            string? level = null;
            decimal? labor = null;
            string? source = null;
            string? failure = null;
            IReadOnlyList<(string Name, byte[] Bytes)> entries;
            // An archive that cannot be unpacked fails the whole document. A bad entry only fails
            // that entry.
            try { entries = TenderZip.Unpack(bytes); }
            catch (Exception ex) { return Failed(ex); }
            foreach (var (innerName, content) in entries)
            {
                TenderExtractResult inner;
                // Each entry goes back through Extract, so a nested archive is unpacked the same
                // way.
                try { inner = Extract(content, innerName, document, importer); }
                catch (Exception ex) { failure ??= Short(ex); continue; }
                rows.AddRange(inner.Rows);
                // The first entry that reports a level, rate, source or failure wins. Later
                // entries never overwrite it.
                level ??= inner.PriceLevel;
                labor ??= inner.LaborRate;
                source ??= inner.DeclaredSource;
                failure ??= inner.FailureReason;
            }
            // Rows from the good entries are kept even when a failure was recorded.
            return new TenderExtractResult(rows, level, labor, source, false, failure);
        }

        if (kind == TenderPayloadKind.Cysator)
        {
            var estimate = importer.Import(bytes).ReadonlyEstimate;
            // Items without a net price are dropped. Each kept item gets a quantity of 1.
            IReadOnlyList<TenderExtractedRow> rows = [.. PriceListCysatorSeed.FromEstimate(estimate, fileName, document.DownloadedAt)
                .Where(i => i.NetPrice is { } n && TenderPriceAcceptance.IsUsableObservation(i.Index, i.Name, i.Name, n))
                .Select(i => new TenderExtractedRow(i.Type, i.Index, i.Name, i.Unit, i.NetPrice!.Value, 1m, document, i.Name))];
            return new TenderExtractResult(rows);
        }

        if (kind is TenderPayloadKind.Xlsx or TenderPayloadKind.CsvText)
        {
            var table = kind == TenderPayloadKind.CsvText
                ? PriceListTableFileReader.ReadCsv(bytes)
                : PriceListTableFileReader.ReadExcel(bytes);
            return new TenderExtractResult(TenderTableExtract.FromTable(table, document));
        }

        // The name checks let a file be treated as a PDF even when detection returned some other
        // kind.
        if (kind == TenderPayloadKind.Pdf || fileName.EndsWith("-sig.pdf", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            var words = TenderPdfPigReader.ReadWords(bytes);
            return TenderPdfTemplate.Extract(words, document);
        }
        return new TenderExtractResult([]);
    }

    private static TenderExtractResult Failed(Exception ex) => new([], failureReason: Short(ex));

    /// <summary>
    /// Причина — краткий ярлык: имя типа исключения, а не его сообщение. Само сообщение уезжало бы дальше
    /// как свободный текст, вместе со всем, что в него могло попасть.
    /// </summary>
    private static string Short(Exception ex) => ex.GetType().Name;
}
