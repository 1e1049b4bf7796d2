using System.Globalization;
using System.IO;

namespace Cysator.Domain;

/// Werdykt straży: czy plik/wyciąg może trafić do biblioteki wspólnej.
public sealed record SharedKnrSourceVerdict(
    bool Allowed,
    IReadOnlyList<SharedKnrBlockReason> Codes,
    IReadOnlyList<string> Reasons)
{
    public static SharedKnrSourceVerdict Ok { get; } =
        new(true, Array.Empty<SharedKnrBlockReason>(), Array.Empty<string>());
}

/// Straż biblioteki wspólnej: z katalogów komercyjnych baz normatywnych nie wolno budować biblioteki wspólnej. Działa w dwu miejscach:
///   • CheckFile — rozszerzenie, ścieżka pliku i preambuła.
///   • CheckContent — wydawca wydobytych pozycji oraz zrzut katalogu: plik, w którym prawie wszystkie pozycje nie mają ilości przedmiaru.
public static class SharedKnrSourceGuard
{
    /// Minimalna liczba pozycji, od której ocenia się zrzut katalogu — w mniejszym pliku zera w kolumnie ilości nie świadczą o katalogu norm.
    public const int CatalogDumpMinimumPositions = 100;

    /// Udział 90% pozycji bez ilości — od tego progu plik uchodzi za zrzut katalogu.
    public const decimal CatalogDumpZeroQuantityShare = 0.9m;

    /// Fragmenty ścieżki wskazujące na katalog programu lub producenta.
    private static readonly string[] PathMarkers = ["athenasoft", "athena soft", "program files", "programdata", "kobra", "weber"];
    private static readonly string[] PathSegments = ["katalogi", "bazy", "bazy normatywne", "bazy katalogowe"];

    /// Znaczniki katalogu szukane w preambule pliku (przed pierwszym nagłówkiem sekcji).
    private static readonly string[] PreambleMarkers =
    [
        "kobra", "weber", "baza normatywna", "baza katalogowa", "katalog norm", "biblioteka norm", "eksport katalogu",
    ];

    /// Znaczniki wydawców szukane w polach wydawcy, rodzaju i nazwy katalogu pozycji.
    private static readonly string[] PublisherMarkers = ["kobra", "weber", "athenasoft"];

    public static SharedKnrSourceVerdict CheckFile(string path, string? text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var blocks = new List<SharedKnrBlockReason>();
        var reasons = new List<string>();

        // Extension alone is a separate block; the path and preamble checks still run so all
        // reasons are reported together.
        if (!path.EndsWith(".cysator", StringComparison.OrdinalIgnoreCase))
        {
            blocks.Add(SharedKnrBlockReason.NotCysatorFile);
            reasons.Add("Tylko pliki .cysator (własne kosztorysy / eksport DEKARZ).");
        }

        // Backslashes become slashes so Windows paths split into the same segments; folding lets
        // markers match regardless of case and diacritics.
        var foldedPath = KnrSearchText.Fold(path.Replace('\\', '/'));
        var marker = PathMarkers.FirstOrDefault(m => foldedPath.Contains(m, StringComparison.Ordinal));
        // Segments must equal a listed name exactly, so "bazy" blocks a folder named bazy but not
        // "bazy_moje"; markers instead match anywhere in the path.
        var segment = foldedPath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).FirstOrDefault(s => PathSegments.Contains(s, StringComparer.Ordinal));
        if (marker is not null || segment is not null)
        {
            blocks.Add(SharedKnrBlockReason.BlockedPath);
            reasons.Add($"Ścieżka wskazuje na katalog dołączony do programu / producenta („{marker ?? segment}”).");
        }

        // Tylko preambuła (do pierwszego nagłówka sekcji [..]).
        if (PreambleMarker(text) is { } preamble)
        {
            blocks.Add(SharedKnrBlockReason.BlockedPreambleMarker);
            reasons.Add($"Preambuła pliku zawiera znacznik katalogu („{preamble}”).");
        }

        return blocks.Count == 0 ? SharedKnrSourceVerdict.Ok : new(false, blocks, reasons);
    }

    /// Sprawdza wydobyte pozycje: znacznik wydawcy w polach katalogu oraz zrzut katalogu (prawie wszystkie pozycje bez ilości przedmiaru).
    public static SharedKnrSourceVerdict CheckContent(CysatorReadonlyEstimate estimate, IReadOnlyList<KnrLibraryPosition> drafts)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        ArgumentNullException.ThrowIfNull(drafts);

        var blocks = new List<SharedKnrBlockReason>();
        var reasons = new List<string>();

        // Checks publisher, catalog kind and catalog name of every draft; one hit in any field
        // blocks the whole upload.
        var publisherMarker = drafts.SelectMany(d => new[] { d.Publisher, d.CatalogKind, d.Catalog })
            .Select(KnrSearchText.Fold)
            .SelectMany(field => PublisherMarkers.Where(m => field.Contains(m, StringComparison.Ordinal)))
            .FirstOrDefault();
        if (publisherMarker is not null)
        {
            blocks.Add(SharedKnrBlockReason.BlockedPublisher);
            reasons.Add($"Pozycje z katalogu wydawcy objętego blokadą („{publisherMarker}”).");
        }

        // The dump test uses all positions in the estimate, not only the drafts passed in.
        if (KnrLibraryExtractor.WalkPositions(estimate).ToArray() is { } positions
            && IsCatalogDump(positions.Select(p => p.QuantityRaw).ToArray()))
        {
            blocks.Add(SharedKnrBlockReason.CatalogDump);
            reasons.Add($"Plik wygląda na zrzut katalogu ({positions.Length} pozycji, prawie wszystkie bez ilości przedmiaru).");
        }

        return blocks.Count == 0 ? SharedKnrSourceVerdict.Ok : new(false, blocks, reasons);
    }

    /// Próg zrzutu katalogu: co najmniej CatalogDumpMinimumPositions pozycji i co najmniej CatalogDumpZeroQuantityShare z nich z ilością 0 (albo pustą).
    public static bool IsCatalogDump(IReadOnlyList<string> quantities)
    {
        ArgumentNullException.ThrowIfNull(quantities);
        if (quantities.Count < CatalogDumpMinimumPositions)
        {
            return false;
        }

        var zeroQuantities = quantities.Count(IsZeroQuantity);
        // Example: 100 positions need at least 90 zero or empty quantities; 89 is not a dump.
        // Fewer than 100 positions is never a dump.
        return zeroQuantities >= CatalogDumpZeroQuantityShare * quantities.Count;
    }

    /// Pierwszy znacznik katalogu w preambule: wiersze po pierwszym, aż do pierwszego nagłówka sekcji [..]; null, gdy brak.
    public static string? PreambleMarker(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        using var reader = new StringReader(text);
        var isFirstLine = true;
        while (reader.ReadLine() is { } line)
        {
            // The first line is skipped, so a marker there never blocks.
            if (isFirstLine)
            {
                isFirstLine = false;
                continue;
            }

            var trimmed = line.TrimStart();
            // Scanning stops at the first section header; markers inside sections are not checked.
            if (trimmed.StartsWith('['))
            {
                break;
            }

            var folded = KnrSearchText.Fold(trimmed);
            if (PreambleMarkers.FirstOrDefault(m => folded.Contains(m, StringComparison.Ordinal)) is { } hit)
            {
                return hit;
            }
        }

        return null;
    }

    /// Pusta ilość liczy się jak zero — wpis katalogu bez ilości wygląda tak samo.
    private static bool IsZeroQuantity(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        // Only the first token counts, with a decimal comma accepted: "0,00 m2" is zero. An
        // unparsable token counts as non-zero.
        var token = raw.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries)[0].Replace(',', '.');
        return decimal.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
               && value == 0m;
    }
}
