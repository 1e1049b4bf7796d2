using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Cysator.Domain;

/// <summary>What a downloaded tender file is: content sniffing, file-name resolution and the
/// classification of saved files.</summary>
public static class TenderPayload
{
    /// <summary>True for an OCDS procedure number used as a path leaf or bare text
    /// (<c>ocds-148610-…</c>), with or without a trailing attachment suffix.</summary>
    public static bool IsOcidLeaf(string urlOrFileName)
    {
        if (string.IsNullOrWhiteSpace(urlOrFileName))
        {
            return false;
        }

        var leaf = urlOrFileName.Trim();
        return leaf.StartsWith("ocds-", StringComparison.OrdinalIgnoreCase)
            && leaf.Length > "ocds-".Length
            && leaf.IndexOfAny(['/', '?', '#', '.']) < 0;
    }

    /// <summary>An HTML page rather than a document: the portal answers a missing or expired file
    /// with a page. A binary signature wins over a wrong content type.</summary>
    public static bool IsHtml(byte[]? bytes, string? contentType)
    {
        if (bytes is not null && BinaryKind(bytes) != TenderPayloadKind.Unknown)
        {
            return false;
        }

        if (contentType is not null
            && (contentType.Contains("text/html", StringComparison.OrdinalIgnoreCase)
                || contentType.Contains("xhtml", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (bytes is null || bytes.Length == 0)
        {
            return false;
        }

        var head = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 1024)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        return head.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase)
            || head.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
            || (head.StartsWith('<') && head.Contains("<html", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The name a downloaded file is saved under: the server's Content-Disposition name,
    /// else the link's name, else the last URL segment, each reduced to a bare file name; a name
    /// without an extension gets the one of its detected content.</summary>
    public static string ResolveFileName(string urlPath, string? linkFileName, string? contentType, string? contentDisposition, byte[]? bytes)
    {
        var name = Clean(DispositionName(contentDisposition));
        if (name.Length == 0)
        {
            name = Clean(linkFileName);
        }

        if (name.Length == 0)
        {
            name = Clean(Uri.UnescapeDataString(Path.GetFileName((urlPath ?? string.Empty).Trim().TrimEnd('/'))));
        }

        if (name.Length == 0)
        {
            name = "dokument";
        }

        if (Path.GetExtension(name).Length > 1)
        {
            return name;
        }

        var extension = (bytes is null ? TenderPayloadKind.Unknown : Detect(bytes, contentType)) switch
        {
            TenderPayloadKind.Pdf => ".pdf",
            TenderPayloadKind.Zip => ".zip",
            TenderPayloadKind.Xlsx => ".xlsx",
            TenderPayloadKind.Docx => ".docx",
            TenderPayloadKind.DocCompound => ".doc",
            TenderPayloadKind.Cysator => ".cysator",
            TenderPayloadKind.Html => ".html",
            TenderPayloadKind.CsvText => ".csv",
            _ => string.Empty
        };
        return name.TrimEnd('.') + extension;
    }

    /// <summary>What the bytes are, by signature first; the content type and the declared name
    /// only decide between the text kinds (HTML, CSV, estimate file).</summary>
    public static TenderPayloadKind Detect(byte[] bytes, string? contentType = null, string? declaredName = null)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var binary = BinaryKind(bytes);
        if (binary != TenderPayloadKind.Unknown)
        {
            return binary;
        }

        var extension = Path.GetExtension(declaredName ?? string.Empty);
        if (LooksLikeEstimateFile(bytes))
        {
            return TenderPayloadKind.Cysator;
        }

        if (IsHtml(bytes, contentType) || extension.Equals(".html", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".htm", StringComparison.OrdinalIgnoreCase))
        {
            return TenderPayloadKind.Html;
        }

        // An estimate file in another encoding or without its header is still known by its name.
        if (extension.Equals(".cysator", StringComparison.OrdinalIgnoreCase))
        {
            return TenderPayloadKind.Cysator;
        }

        if (extension.Equals(".csv", StringComparison.OrdinalIgnoreCase)
            || (contentType?.Contains("text/csv", StringComparison.OrdinalIgnoreCase) ?? false)
            || LooksLikeCsv(bytes))
        {
            return TenderPayloadKind.CsvText;
        }

        return TenderPayloadKind.Unknown;
    }

    /// <summary>What a saved file turned out to be, for the list of fetched documents. A scan
    /// without text is unreadable; otherwise the name tells offer forms, bills of quantities and
    /// estimates apart, and rows without such a name count as price data.</summary>
    public static TenderFetchedKind ClassifySaved(string fileName, int rowCount, bool scanned)
    {
        var folded = KnrSearchText.Fold(fileName);
        if (scanned)
        {
            return TenderFetchedKind.Unreadable;
        }

        if (IsOcidLeaf(Path.GetFileNameWithoutExtension(fileName ?? string.Empty)))
        {
            return TenderFetchedKind.ProceedingPage;
        }

        if (folded.Contains("ofertow", StringComparison.Ordinal))
        {
            return TenderFetchedKind.OfferForm;
        }

        var estimate = folded.Contains("kosztorys", StringComparison.Ordinal) || folded.Contains("inwestorski", StringComparison.Ordinal);
        if (rowCount > 0)
        {
            return estimate ? TenderFetchedKind.Estimate : TenderFetchedKind.PriceData;
        }

        if (folded.Contains("przedmiar", StringComparison.Ordinal))
        {
            return TenderFetchedKind.BillOfQuantities;
        }

        return estimate ? TenderFetchedKind.Estimate : TenderFetchedKind.Other;
    }

    /// <summary>One line on how long a run may take: one BZP request per day of the window at the
    /// BZP spacing, then up to the document limit at the download spacing.</summary>
    public static string EstimateText(int lookbackDays, int maxDocuments)
    {
        var days = Math.Max(1, lookbackDays) + 1;
        var documents = Math.Max(0, maxDocuments);
        var total = TenderSearchQueries.BzpMinInterval * days + TenderHostPolicy.DownloadSpacing * documents;
        var minutes = (int)Math.Ceiling(total.TotalMinutes);
        var time = minutes < 60 ? $"{minutes} min" : $"{minutes / 60} h {minutes % 60} min";
        return $"Szacunek przebiegu: {days} zapytań BZP i do {documents} dokumentów — około {time} (bez list dokumentów).";
    }

    private static TenderPayloadKind BinaryKind(byte[] bytes)
    {
        var span = bytes.AsSpan();
        // Some servers put a few bytes of junk before the PDF header, so the first kilobyte is searched.
        if (span[..Math.Min(span.Length, 1024)].IndexOf("%PDF-"u8) >= 0)
        {
            return TenderPayloadKind.Pdf;
        }

        if (span.StartsWith("PK\u0003\u0004"u8) || span.StartsWith("PK\u0005\u0006"u8))
        {
            return ZipKind(bytes);
        }

        if (span.StartsWith(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }))
        {
            return TenderPayloadKind.DocCompound;
        }

        return TenderPayloadKind.Unknown;
    }

    /// <summary>Office files are ZIP packages; their part names tell a workbook or a document from a
    /// plain archive. A package that cannot be opened stays a ZIP, and unpacking reports it.</summary>
    private static TenderPayloadKind ZipKind(byte[] bytes)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(bytes, writable: false), ZipArchiveMode.Read);
            var names = archive.Entries.Select(e => e.FullName).ToArray();
            if (names.Contains("[Content_Types].xml", StringComparer.OrdinalIgnoreCase))
            {
                if (names.Any(n => n.StartsWith("xl/", StringComparison.OrdinalIgnoreCase)))
                {
                    return TenderPayloadKind.Xlsx;
                }

                if (names.Any(n => n.StartsWith("word/", StringComparison.OrdinalIgnoreCase)))
                {
                    return TenderPayloadKind.Docx;
                }
            }
        }
        catch (InvalidDataException)
        {
        }

        return TenderPayloadKind.Zip;
    }

    /// <summary>An estimate file opens with its bracketed "[KOSZTORYS …]" header line.</summary>
    private static bool LooksLikeEstimateFile(byte[] bytes)
    {
        // A UTF-8 byte order mark before the header is skipped.
        var start = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
        var head = Encoding.ASCII.GetString(bytes, start, Math.Min(bytes.Length - start, 64));
        var line = head.Split('\r', '\n')[0];
        return line.StartsWith("[KOSZTORYS ", StringComparison.Ordinal) && line.EndsWith(']');
    }

    /// <summary>Plain text whose first two lines split into several fields on the same separator.</summary>
    private static bool LooksLikeCsv(byte[] bytes)
    {
        var sample = bytes.AsSpan(0, Math.Min(bytes.Length, 4096));
        foreach (var b in sample)
        {
            if (b < 0x20 && b is not ((byte)'\t' or (byte)'\r' or (byte)'\n'))
            {
                return false;
            }
        }

        var lines = Encoding.UTF8.GetString(sample).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2)
        {
            return false;
        }

        return new[] { ';', ',', '\t' }.Any(separator =>
            lines[0].Count(c => c == separator) >= 1 && lines[0].Count(c => c == separator) == lines[1].Count(c => c == separator));
    }

    private static string? DispositionName(string? contentDisposition)
    {
        if (string.IsNullOrWhiteSpace(contentDisposition))
        {
            return null;
        }

        // RFC 6266: filename* (with its charset prefix) wins over the plain filename.
        var extended = Regex.Match(contentDisposition, @"filename\*\s*=\s*([^']*)'[^']*'([^;]+)", RegexOptions.IgnoreCase);
        if (extended.Success)
        {
            try
            {
                return Uri.UnescapeDataString(extended.Groups[2].Value.Trim().Trim('"'));
            }
            catch (UriFormatException)
            {
            }
        }

        var plain = Regex.Match(contentDisposition, @"filename\s*=\s*(""[^""]*""|[^;]+)", RegexOptions.IgnoreCase);
        return plain.Success ? plain.Groups[1].Value.Trim().Trim('"') : null;
    }

    /// <summary>Only the last path segment, without characters a file name cannot hold.</summary>
    private static string Clean(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var leaf = name.Replace('\\', '/').Split('/').Last().Trim();
        foreach (var bad in Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '|', '?', '*']))
        {
            leaf = leaf.Replace(bad, '_');
        }

        return leaf.Trim('.', ' ');
    }
}
