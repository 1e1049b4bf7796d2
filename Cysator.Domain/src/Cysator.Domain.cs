/*
 * Holds stateless helpers for construction quotes. They resolve quantity text that refers to
 * earlier positions, switch how a quote's cost breakdown is shown, sum gross, composed and settled
 * amounts, lay out a back-to-back schedule, take quantities from IFC and DXF text, and strip RMS
 * sections or price lines from .cysator text before printing. ApplyMode's detailed mode calls
 * CardCostSplit to rebuild missing labor, material and equipment components from a unit net price
 * and the Kp, Kz and profit rates. The rest of the file declares enums, string code constants and
 * transport interfaces. Several of the enums give two or more names to one value.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace Cysator.Domain;

public static class QuoteWorkshop
{
    /// <summary>
    /// Keywords "suma" and "razem" become the sum of all previous quantities. "poz N", "poz. N" or
    /// "pN" become the 1-based previous[N-1]. For example, with previous [2, 3], "p2*4" turns into
    /// "3*4", which goes to QuantityExpression, and "razem" turns into "5", which goes to
    /// TenderPlNumber.
    /// </summary>
    public static bool TryResolveQuantity(string text, IReadOnlyList<decimal> previous, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text)) return false;
        CultureInfo invariant = CultureInfo.InvariantCulture;
        string expr = text;
        // The sum is formatted with the invariant culture, so the substituted number uses '.' as
        // its separator whatever the thread culture is. Word boundaries keep longer words such as
        // "sumaryczny" from matching, and their leftover letters then cause a rejection.
        expr = Regex.Replace(expr, @"(?i)\bsuma\b|\brazem\b", _ => previous.Sum().ToString(invariant));
        // Only one of the two capture groups succeeds per match. "poz. 3" fills group 1 and "p3"
        // fills group 2.
        expr = Regex.Replace(expr, @"(?i)\bpoz\s*\.?\s*(\d+)\b|\bp(\d+)\b", match =>
        {
            int index;
            var text = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            // NumberStyles.None accepts digits only. An index of 0, one past Count, or too many
            // digits to fit an int yields "x", and the letter check below then rejects it.
            return int.TryParse(text, NumberStyles.None, invariant, out index) && index >= 1 && index <= previous.Count
                ? previous[index - 1].ToString(invariant)
                : "x";
        });
        // Po podstawieniu makr zostają wyłącznie liczby i operatory — litera
        // (np. „x” za nieistniejącą pozycję) odrzuca wynik zamiast zgadywać.
        if (expr.Any(char.IsLetter)) return false;
        // Text with none of these operators is treated as a single number in the tender number
        // format.
        if (!expr.Contains('+') && !expr.Contains('*') && !expr.Contains('/') && !expr.Contains('('))
        {
            // A plain number must be strictly positive. On zero or a negative number the method
            // returns false, but value still holds the parsed number.
            if (TenderPlNumber.TryParse(expr, out value)) return value > 0m;
        }
        // The evaluator's result and success flag are passed through without a positivity check
        // here.
        return QuantityExpression.TryEvaluate(expr, out value);
    }

    /// <summary>Normalizuje wynik wyceny do żądanego podglądu bez zmiany ceny jednostkowej. Uproszczona chowa rozbicie; szczegółowa odtwarza brakujące rozbicie z ceny jednostkowej w proporcji karty; mieszana zostawia pozycje bez zmian.</summary>
    public static IReadOnlyList<PrzedmiarBillLine> ApplyMode(IReadOnlyList<PrzedmiarBillLine> lines, QuoteCalcMode mode, PrzedmiarQuoteRates rates)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(rates);
        var result = new List<PrzedmiarBillLine>(lines.Count);
        // Detailed mode rebuilds components only for lines that have none and have a positive unit
        // price, using an explicit 40/40/20 split. Simplified mode clears components on every
        // line. Mixed mode, and any other value, keeps the line as it is. The with expressions
        // give new items, so the input list's items stay untouched.
        foreach (PrzedmiarBillLine line in lines)
            result.Add(mode switch
            {
                QuoteCalcMode.Szczegolowa when (line.Components == null || line.Components.Count == 0) && line.UnitPriceNet is > 0m =>
                    line with { Components = CardCostSplit.FromUnitNet(line.UnitPriceNet.Value, line.Unit, rates, 0.40m, 0.40m, 0.20m) },
                QuoteCalcMode.Uproszczona => line with { Components = null },
                _ => line
            });
        return result;
    }

    /// <summary>
    /// Each part is rounded to cents before it is added, so the total equals the sum of the rounded
    /// part amounts. For example, 100 net at 23% gives 123.00 and 0.05 net at 8% gives 0.054, which
    /// rounds to 0.05, for 123.05 in all. An empty list gives 0.
    /// </summary>
    public static decimal Gross(IReadOnlyList<(decimal Net, decimal VatPercent)> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        decimal gross = 0m;
        foreach ((decimal net, decimal vat) in parts)
            gross += decimal.Round(net * (1 + vat / 100m), 2, MidpointRounding.AwayFromZero);
        return gross;
    }

    /// <summary>Stała para wariantów do szybkiego przeglądu; kwoty zaokrąglone do groszy.</summary>
    public static IReadOnlyList<QuoteVariantResult> Variants(decimal nettoA, decimal nettoB)
        => new[]
        {
            new QuoteVariantResult("Wariant A", decimal.Round(nettoA, 2, MidpointRounding.AwayFromZero)),
            new QuoteVariantResult("Wariant B", decimal.Round(nettoB, 2, MidpointRounding.AwayFromZero))
        };

    /// <summary>Zmontowana propozycja; przedrostek zachowuje, z której części pochodzi pozycja, a suma liczona jest tym samym zaokrągleniem co pozycje.</summary>
    public static (IReadOnlyList<PrzedmiarBillLine> Lines, decimal Total) Compose(IReadOnlyList<(string Name, IReadOnlyList<PrzedmiarBillLine> Lines)> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var lines = new List<PrzedmiarBillLine>();
        decimal total = 0m;
        foreach ((string name, IReadOnlyList<PrzedmiarBillLine> items) in parts)
        {
            // A part with a blank name still gets a prefix, "część", so every composed line shows
            // where it came from.
            string prefix = string.IsNullOrWhiteSpace(name) ? "część" : name.Trim();
            foreach (PrzedmiarBillLine line in items)
            {
                // A line without a unit price adds nothing to the total but is still listed.
                decimal net = line.UnitPriceNet ?? 0m;
                // Each line's value is rounded to cents before it is summed, just as Gross rounds
                // its parts. For example, 12.345 × 2 gives 24.69.
                total += decimal.Round(net * line.Quantity, 2, MidpointRounding.AwayFromZero);
                lines.Add(line with { Name = prefix + ": " + line.Name });
            }
        }
        return (lines, decimal.Round(total, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>Zwraca różnicę wyłącznie między już policzonymi kwotami; ujemna różnica jest tańsza i nie jest zmieniana na dodatnią.</summary>
    public static (decimal Difference, decimal Ratio) Compare(decimal left, decimal right)
    {
        // For example, left 120 and right 100 give a difference of 20.00 and a ratio of 1.2000.
        // Left 80 and right 100 give -20.00.
        decimal difference = decimal.Round(left - right, 2, MidpointRounding.AwayFromZero);
        // A zero right side gives a ratio of 0 instead of dividing by zero.
        decimal ratio = right == 0m ? 0m : decimal.Round(left / right, 4, MidpointRounding.AwayFromZero);
        return (difference, ratio);
    }

    /// <summary>Liczy pozycje rozliczenia wyłącznie z już policzonych wartości: % wykonania (ograniczony do 0–100) nie zmienia ilości z przedmiaru, tylko wartość rozliczeniową.</summary>
    public static IReadOnlyList<SettlementLine> Settle(IReadOnlyList<(string Name, decimal Quantity, decimal UnitPriceNet, decimal CompletionPercent)> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var result = new List<SettlementLine>(rows.Count);
        foreach ((string name, decimal quantity, decimal unitPrice, decimal completion) in rows)
        {
            // For example, quantity 10 at 25.50 with 120% completion is clamped to 100% and gives
            // 255.00. At 40% it gives 102.00. The line records the clamped percentage.
            decimal boundedCompletion = Math.Clamp(completion, 0m, 100m);
            decimal value = decimal.Round(quantity * unitPrice * boundedCompletion / 100m, 2, MidpointRounding.AwayFromZero);
            result.Add(new SettlementLine(name, quantity, boundedCompletion, unitPrice, value));
        }
        return result;
    }

    /// <summary>Jednowierszowa historia zmian z datą i notatką; puste i bardzo krótkie notatki nie robią wpisu, aby nie zasłaniać sensownej historii protokołu.</summary>
    public static IReadOnlyList<string> RememberChange(IReadOnlyList<string>? history, string note)
    {
        // The caller's history is copied, so it is never changed, and a null history starts an
        // empty list.
        List<string> copy = history == null ? new() : history.ToList();
        // The timestamp plus its space is 17 characters. The entry is kept only when the trimmed
        // note has at least 3 characters, so "ok" gives 19 and is dropped, while "abc" gives 20
        // and is added. The time used is local time.
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " " + (note ?? "").Trim();
        if (stamp.Length > 19) copy.Add(stamp);
        return copy;
    }

    /// <summary>Układa roboty kolejno jedna po drugiej; ujemne dni czyści do bezpiecznego 0.</summary>
    public static IReadOnlyList<ScheduleTask> Schedule(IReadOnlyList<(string Name, decimal Days)> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var result = new List<ScheduleTask>(rows.Count);
        decimal start = 0m;
        foreach ((string name, decimal days) in rows)
        {
            // Negative durations become 0, and the others are rounded to two places. Each task
            // starts where the previous one ended, so days 2, -1 and 1.5 give the spans 0–2, 2–2
            // and 2–3.5.
            decimal boundedDays = days < 0m ? 0m : decimal.Round(days, 2, MidpointRounding.AwayFromZero);
            result.Add(new ScheduleTask(name, boundedDays, start, start + boundedDays));
            start += boundedDays;
        }
        return result;
    }

    /// <summary>Proste zlecenie odkopania: wszystkie wymiary muszą być dodatnie, inaczej wynik 0 zamiast dowolnego szacunku.</summary>
    public static decimal ExcavationVolume(decimal length, decimal width, decimal depth)
    {
        // For example, 10 × 0.6 × 1.2 gives 7.200. Any zero or negative dimension gives 0 instead
        // of a sign-flipped volume.
        if (length <= 0m || width <= 0m || depth <= 0m) return 0m;
        return decimal.Round(length * width * depth, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>Wartość odpadu jako procent wartości materiału; niedodatnie dane dają 0.</summary>
    public static decimal WasteValue(decimal materialNet, decimal wastePercent)
    {
        // For example, material 1000 with 5% waste gives 50.00.
        if (materialNet <= 0m || wastePercent <= 0m) return 0m;
        return decimal.Round(materialNet * wastePercent / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Suma zakupu, rocznego utrzymania przez podaną liczbę lat i utylizacji; ujemna liczba lat liczona jest jako 0.</summary>
    public static decimal LifeCycle(decimal acquisition, decimal annualUpkeep, int years, decimal disposal)
    {
        // For example, 5000 + 200 × 10 years + 300 gives 7300.00. Only the year count is bounded;
        // the other amounts are used as given.
        if (years < 0) years = 0;
        return decimal.Round(acquisition + annualUpkeep * years + disposal, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Lekki import IFC tylko z jawnych ilości IFCQUANTITYAREA/VOLUME/LENGTH.</summary>
    public static IReadOnlyList<TakeoffItem> ReadIfc(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<TakeoffItem>();
        var items = new List<TakeoffItem>();
        // The groups capture the quantity kind, the quoted name and an unsigned decimal that sits
        // directly before the closing parenthesis. IFCQUANTITYAREA('NetArea',$,$,12.5) yields
        // ("NetArea", "AREA", 12.5). The lazy middle part cannot cross ')', so signed or exponent
        // numbers do not match.
        foreach (Match match in Regex.Matches(text, @"IFCQUANTITY(AREA|VOLUME|LENGTH)\('([^']*)'[^)]*?,\s*([0-9]+(?:\.[0-9]+)?)\)", RegexOptions.IgnoreCase))
        {
            if (decimal.TryParse(match.Groups[3].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
                items.Add(new TakeoffItem(match.Groups[2].Value, match.Groups[1].Value.ToUpperInvariant(), value));
        }
        return items;
    }

    /// <summary>Sumuje długości odcinków LINE z DXF.</summary>
    public static decimal DxfLineLength(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0m;
        // DXF text alternates a group-code line and a value line, so the loop reads pairs. A
        // trailing unpaired line is ignored.
        string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        decimal sum = 0m;
        bool inLine = false;
        double? x1 = default, y1 = default, x2 = default, y2 = default;
        void Flush()
        {
            // A segment counts only if the entity was LINE and all four start and end XY codes
            // were read. Z coordinates are never read, so the length is measured in the XY plane.
            // A line from (0,0) to (3,4) adds 5.
            if (inLine && x1.HasValue && y1.HasValue && x2.HasValue && y2.HasValue)
            {
                double dx = x2.Value - x1.Value;
                double dy = y2.Value - y1.Value;
                sum += (decimal)Math.Sqrt(dx * dx + dy * dy);
            }
            // Coordinates are cleared so that the next entity cannot reuse values from this one.
            x1 = y1 = x2 = y2 = null;
        }
        for (int i = 0; i < lines.Length - 1; i += 2)
        {
            string key = lines[i].Trim();
            string value = lines[i + 1].Trim();
            // Group code 0 starts a new entity, so the previous one is finished first.
            if (key == "0") { Flush(); inLine = value.Equals("LINE", StringComparison.OrdinalIgnoreCase); continue; }
            if (!inLine || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) continue;
            if (key == "10") x1 = number; else if (key == "20") y1 = number; else if (key == "11") x2 = number; else if (key == "21") y2 = number;
        }
        // This final flush counts the last entity when no later group code 0 follows it.
        Flush();
        return decimal.Round(sum, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>Zwraca kopię tekstu .cysator bez sekcji RMS (gdy są ukryte) i bez wierszy cen ce=/cj=/cjw= (gdy ceny są ukryte); oryginalny tekst pozostaje niezmieniony.</summary>
    public static string ApplyPrintStyle(string cysatorText, PrintStyle style)
    {
        ArgumentNullException.ThrowIfNull(cysatorText);
        ArgumentNullException.ThrowIfNull(style);
        // With both RMS sections and prices visible, the original string is returned as it is.
        if (style.ShowRms && style.ShowPrices) return cysatorText;
        // Line endings are normalized to LF first, so the output always uses LF. Splitting on
        // "\n[" removes the '[' from every block after the first, and the next step puts it back.
        string[] blocks = cysatorText.Replace("\r\n", "\n", StringComparison.Ordinal).Split("\n[");
        var sections = new List<string>();
        for (int i = 0; i < blocks.Length; i++)
        {
            string section = i == 0 ? blocks[i] : "[" + blocks[i];
            // The header is the section's first line. Text before the first section has an empty
            // header and is never dropped as RMS.
            string header = section.Length > 0 && section[0] == '[' ? section.Split('\n', 2)[0] : "";
            if (!style.ShowRms && header.StartsWith("[RMS", StringComparison.Ordinal)) continue;
            // Only lines that start with ce=, cj= or cjw= are removed. The rest of the section,
            // including its header, stays in place.
            if (!style.ShowPrices && (header == "[RMS ZEST]" || section.Contains("\nce=", StringComparison.Ordinal) || section.Contains("\ncj=", StringComparison.Ordinal)))
                section = string.Join('\n', section.Split('\n').Where(line => !line.StartsWith("ce=", StringComparison.Ordinal) && !line.StartsWith("cj=", StringComparison.Ordinal) && !line.StartsWith("cjw=", StringComparison.Ordinal)));
            sections.Add(section);
        }
        return string.Join('\n', sections);
    }

}

/// <summary>Rozbija cenę jednostkową netto na robociznę, materiał i sprzęt (domyślnie 40/40/20) z uwzględnieniem narzutów Kp, Kz i zysku.</summary>
public static class CardCostSplit
{
    public static IReadOnlyList<PrzedmiarRmsComponent> FromUnitNet(decimal unitNet, string unit,
        PrzedmiarQuoteRates rates, decimal laborShare = 0.40m, decimal materialShare = 0.40m, decimal equipmentShare = 0.20m)
    {
        ArgumentNullException.ThrowIfNull(rates);
        // Shares are summed before normalizing, so 2/2/1 acts like 0.40/0.40/0.20.
        decimal shares = laborShare + materialShare + equipmentShare;
        // A non-positive price or share total yields no components at all.
        if (unitNet <= 0m || shares <= 0m) return Array.Empty<PrzedmiarRmsComponent>();
        // udziały normalizowane do ułamków sumujących się do 1
        laborShare /= shares;
        materialShare /= shares;
        equipmentShare /= shares;
        decimal indirectBase = laborShare + equipmentShare;
        decimal kp = rates.KpPercent / 100m;
        decimal z = rates.ZPercent / 100m;
        decimal kz = rates.KzPercent / 100m;
        // Kz applies to the material share and Kp to labor plus equipment. Profit applies to labor
        // plus equipment together with their Kp. For example, with Kp 70%, Z 12% and Kz 10%, the
        // factor is 1 + 0.04 + 0.42 + 0.1224 = 1.5824.
        decimal factor = 1m + kz * materialShare + kp * indirectBase + z * indirectBase * (1m + kp);
        // If negative rates push the factor to zero or below, it falls back to 1, so there is no
        // division by zero and the base equals the unit price.
        if (factor <= 0m) factor = 1m;
        decimal basic = unitNet / factor;
        // Continuing the example with a unit net of 100, the base is about 63.1951. That gives
        // labor 25.28, material 25.28 and equipment 12.64. Per-component rounding means that
        // reapplying the rates may not give exactly the unit price.
        decimal labor = decimal.Round(basic * laborShare, 2, MidpointRounding.AwayFromZero);
        decimal material = decimal.Round(basic * materialShare, 2, MidpointRounding.AwayFromZero);
        decimal equipment = decimal.Round(basic * equipmentShare, 2, MidpointRounding.AwayFromZero);
        // Each component has quantity 1 in the position's own unit, with "szt" used when the unit
        // is blank. A component that rounds to 0 is left out.
        string unitOrDefault = string.IsNullOrWhiteSpace(unit) ? "szt" : unit;
        var result = new List<PrzedmiarRmsComponent>();
        if (labor > 0m) result.Add(new PrzedmiarRmsComponent("R", "Robocizna", unitOrDefault, 1m, labor));
        if (material > 0m) result.Add(new PrzedmiarRmsComponent("M", "Materiał", unitOrDefault, 1m, material));
        if (equipment > 0m) result.Add(new PrzedmiarRmsComponent("S", "Sprzęt", unitOrDefault, 1m, equipment));
        return result;
    }
}

/// <summary>
/// English aliases share values with the Polish members. Estimate and Offer are both Kosztorys, so
/// comparisons cannot tell them apart.
/// </summary>
public enum CysatorExportKind
{
    Kosztorys,
    KosztorysIPrzedmiar,
    Przedmiar,
    Estimate = Kosztorys,
    EstimateWithBillOfQuantities = KosztorysIPrzedmiar,
    BillOfQuantities = Przedmiar,
    Offer = Kosztorys,
    Both = KosztorysIPrzedmiar
}

/// <summary>
/// The codes are fixed string identifiers for diagnostics, so they can be compared by value.
/// </summary>
public static class CysatorImportDiagnosticCodes
{
    public const string ParseNotImplemented = "CYSATOR_PARSE_NOT_IMPLEMENTED";
    public const string StructuralSectionNoSemantic = "CYSATOR_STRUCTURAL_SECTION_NO_SEMANTIC";
    public const string EmptyPayload = "CYSATOR_EMPTY_PAYLOAD";
    public const string HeaderMissing = "CYSATOR_HEADER_MISSING";
    public const string ProfileZipSignature = "CYSATOR_PROFILE_ZIP_SIGNATURE";
    public const string LineWithoutEquals = "CYSATOR_LINE_WITHOUT_EQUALS";
    public const string KeyValueOutsideSection = "CYSATOR_KEY_VALUE_OUTSIDE_SECTION";
    public const string TextOutsideSection = "CYSATOR_TEXT_OUTSIDE_SECTION";
    public const string EmptyKeyName = "CYSATOR_EMPTY_KEY_NAME";
    public const string EncodingUnsupported = "CYSATOR_ENCODING_UNSUPPORTED";
    public const string DecodingFailed = "CYSATOR_DECODING_FAILED";
    public const string SemanticTabUnparsed = "CYSATOR_SEMANTIC_TAB_UNPARSED";
    public const string SemanticEmptyMvpField = "CYSATOR_SEMANTIC_EMPTY_MVP_FIELD";
    public const string SemanticDuplicateMvpField = "CYSATOR_SEMANTIC_DUPLICATE_MVP_FIELD";
    public const string SemanticUnknownKey = "CYSATOR_SEMANTIC_UNKNOWN_KEY";
    public const string SemanticOutOfScopeKey = "CYSATOR_SEMANTIC_OUT_OF_SCOPE_KEY";
    public const string SemanticPendingKey = "CYSATOR_SEMANTIC_PENDING_KEY";
    public const string SemanticImportFailed = "CYSATOR_SEMANTIC_IMPORT_FAILED";
}

/// <summary>
/// Unknown has the same value as None, and CrLf the same as Crlf.
/// </summary>
public enum CysatorLineEndingKind
{
    None,
    Crlf,
    Lf,
    Mixed,
    Unknown = None,
    CrLf = Crlf
}

public enum CysatorPozycjaInterpretStatus
{
    Ok,
    MissingId,
    MultipleId,
    OrphanPrefix,
    EmptySection
}

/// <summary>
/// Valid, Invalid and SkippedByStructuralFailure reuse the values of the first three members.
/// </summary>
public enum CysatorPozycjaSemanticStatus
{
    Mapped,
    Partial,
    SkippedStructural,
    Valid = Mapped,
    Invalid = Partial,
    SkippedByStructuralFailure = SkippedStructural
}

/// <summary>
/// Members after an alias continue counting from the alias's value. Valid equals Parsed, which is
/// 4, so Present is 5 and Unrepresentable is 10.
/// </summary>
public enum CysatorStoredParseStatus
{
    Missing,
    Empty,
    Unparsed,
    Partial,
    Parsed,
    Absent = Missing,
    Blank = Empty,
    Invalid = Unparsed,
    Ok = Parsed,
    Valid = Parsed,
    Present,
    MultipleValues,
    NonNumericExpression,
    Unavailable,
    Transport,
    Unrepresentable
}

public enum CysatorStructuralSectionRecognition
{
    Pozycja,
    NoSemanticInterpreter,
    PozycjaSemantic = Pozycja
}

/// <summary>
/// Strict and RejectUnknownKeys both equal ErrorPosition.
/// </summary>
public enum CysatorUnknownKeyPolicy
{
    WarnContinue,
    ErrorPosition,
    ErrorImport,
    WarningOnly = WarnContinue,
    RejectUnknownKeys = ErrorPosition,
    StopFile = ErrorImport,
    Strict = ErrorPosition
}

public interface IGusBdlTransport
{
    GusBdlTransportResult Get(string relativePath, IReadOnlyDictionary<string, string> query);
}

public interface IRobotsTxtTransport
{
    TenderHttpResult GetText(Uri robotsTxtUri);
}

public interface ISharedPriceListTransport
{
    SharedPriceListTransportResult FetchPublishedQuarter(string quarter);
}

public interface ITenderDocumentSource
{
    TenderEzamowieniaConfig TryLoadConfig();
    TenderDocumentListResult ListDocuments(string ocid);
    TenderHttpResult Download(string ocid, string documentId);
}

public interface ITenderDownloadTransport
{
    TenderHttpResult GetBytes(Uri uri);
}

public interface ITenderPriceListTarget
{
    PriceListDocument Selected { get; }
    PriceListSettings Settings { get; }
    bool Save(PriceListDocument document);
    bool SaveSettings(PriceListSettings settings);
}

public interface ITenderRunLog
{
    void Line(string message);
}

public interface ITenderSearchTransport
{
    TenderHttpResult GetBzp(IReadOnlyDictionary<string, string> query);
    TenderHttpResult PostTed(string jsonBody);
}

public enum KnrNormOrigin
{
    Missing,
    Parsed,
    Expression,
    CatalogColumn,
    DividedFromMultiplier,
    MarkedWithMultiplier,
    Manual
}

public enum PriceListStatus
{
    Draft,
    Approved
}

/// <summary>
/// TableImport equals Manual, so once stored, a table import cannot be told apart from a manual
/// observation.
/// </summary>
public enum PriceObservationKind
{
    Invoice,
    Offer,
    Manual,
    CysatorFile,
    GusIndex,
    Tender,
    TableImport = Manual
}

/// <summary>
/// Mieszana is 0, the default, and ApplyMode leaves lines unchanged for it. Wzorcowa equals
/// Szczegolowa, so it also rebuilds missing breakdowns.
/// </summary>
public enum QuoteCalcMode
{
    Mieszana,
    Szczegolowa,
    Uproszczona,
    Mixed = Mieszana,
    Detailed = Szczegolowa,
    Uproszczony = Uproszczona,
    Wzorcowa = Szczegolowa
}

public enum RmsDraftKind
{
    R,
    M,
    S,
    Material = M
}

/// <summary>
/// Numbering starts at 1, so default(SharedKnrBlockReason), which is 0, matches no named reason.
/// </summary>
public enum SharedKnrBlockReason
{
    NotCysatorFile = 1,
    BlockedPath = 2,
    BlockedPreambleMarker = 3,
    BlockedPublisher = 4,
    CatalogDump = 5
}

/// <summary>
/// The status values are lowercase strings and are compared as exact text.
/// </summary>
public static class SharedKnrLibraryStatus
{
    public const string Draft = "draft";
    public const string Published = "published";
    public const string Archived = "archived";
}

public static class SharedPriceListErrorCodes
{
    public const string Disabled = "SHARED_PRICE_DISABLED";
    public const string UrlInvalid = "SHARED_PRICE_URL";
    public const string SecretRejected = "SHARED_PRICE_SECRET";
    public const string Http = "SHARED_PRICE_HTTP";
    public const string JsonInvalid = "SHARED_PRICE_JSON";
    public const string NotFound = "SHARED_PRICE_NOT_FOUND";
    public const string Cache = "SHARED_PRICE_CACHE";
}

public enum TenderDocumentKind
{
    Unknown,
    BillOfQuantities,
    RmsListing,
    EstimatePositions,
    OfferForm,
    Other
}

public enum TenderFetchedKind
{
    Estimate,
    BillOfQuantities,
    Other,
    Unreadable,
    ProceedingPage,
    OfferForm,
    PriceData
}

public enum TenderPayloadKind
{
    Unknown,
    Pdf,
    Zip,
    Xlsx,
    Cysator,
    Html,
    Csv,
    Docx,
    DocCompound,
    CsvText = Csv
}

public enum TenderPdfColumnRole
{
    Unknown,
    Number,
    Basis,
    Description,
    Unit,
    Quantity,
    Price,
    Value,
    Index
}

public enum TenderSkipReason
{
    None,
    DeniedHost,
    RobotsDisallow,
    NotAllowedHost,
    ScannedPdf,
    ExtractFailed
}

/// <summary>
/// The payload limit of 65536 bytes is 64 KiB.
/// </summary>
public static class UserContributionLimits
{
    public const int MaxPayloadBytes = 65536;
    public const int MaxPrices = 200;
    public const int MaxNorms = 100;
    public const int MaxRates = 8;
    public const int MaxCallsPerHour = 4;
    public const int MaxRowsPerDay = 400;
}

public enum WorkingEditableRawField
{
    Name,
    Unit,
    Quantity,
    UnitPrice
}

/// <summary>
/// Absent equals Missing and Present equals Value, so only three values are distinct.
/// </summary>
public enum WorkingFieldPresence
{
    Missing,
    Empty,
    Value,
    Absent = Missing,
    Present = Value
}
