/*
 * Builds lossy matching keys for catalog entries. Name folds the text, then runs a fixed chain of
 * regex rewrites that unify diameter, dimension, concrete, steel and cement notation and strip
 * brands, then drops stop words and finally looks the result up in an optional alias table. Unit
 * and UnitKind reduce units to a canonical spelling and then to a dimension group, and Index
 * extracts a 6–10 digit code. ByName and ByIndex join the folded type, the name or index key and
 * the unit kind into one pipe-separated key. The only shared state is static read-only tables and
 * patterns, and the rewrite order inside Name matters because later patterns expect the forms
 * earlier ones produce.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cysator.Domain;

/// <summary>
/// Unit-free matching key for catalog materials.
///
/// Lossy by design: strips manufacturing brands and normalises the notation
/// of dimensions, concrete classes, steel grades and cement types, so one key
/// covers a whole family of products. Variants the tender names differently
/// are translated through an alias table.
/// </summary>
public static partial class MaterialNameKey
{
    public const int Version = 1;

    /// <summary>
    /// Lowercase entries matched as whole words by BrandPattern; entries with spaces, hyphens or
    /// plus signs are escaped there.
    /// </summary>
    private static readonly string[] Brands =
    [
        "porotherm", "wienerberger", "leier", "solbet", "ytong", "h+h",
        "silka", "xella", "knauf", "rigips", "siniat", "nida", "norgips",
        "atlas", "ceresit", "henkel", "weber", "saint-gobain", "baumit", "kreisel",
        "isover", "rockwool", "paroc", "ursa", "knauf insulation", "austrotherm",
        "swisspor", "termo organika", "styropmin", "genderka",
        "lafarge", "cemex", "gorazdze", "ozarow", "holcim", "heidelberg", "mapei",
        "sopro", "tytan", "soudal", "bauder", "icopal", "onduline", "fakro",
        "velux", "wavin", "pipelife", "kaczmarek", "bostik", "sniezka", "dekoral",
        "tikkurila", "bolix", "izohan", "botament", "quick-mix", "cerplast",
        "stropex", "teriva", "max", "bruk-bet", "libet", "semmelrock", "polbruk",
        "buszrem", "ekoprodukt", "cersanit", "geberit", "kan-therm", "uponor",
        "rehau", "purmo", "ecoterm", "elektromet", "ferro", "kludi", "grohe",
        "hansgrohe", "schiedel", "plannja", "blachotrapez", "pruszynski",
        "budmat", "ruukki", "balex", "marma", "dryvit", "caparol", "alpol",
        "franspol", "deceuninck", "aluprof", "vello", "drutex", "oknoplast",
        "porta", "erkado", "dorma", "hormann", "wisniowski", "pfleiderer",
        "kronospan", "egger", "swiss krono", "fischer", "hilti", "wurth", "rawlplug",
        "sika", "remmers", "kiilto", "ardex", "pci", "schomburg",
        "isola", "dorken", "tyvek", "corotop", "nexler",
        "mardom"
    ];

    /// <summary>
    /// Dropped as whole tokens after splitting, with ordinal comparison, so entries must be in
    /// folded, diacritic-free form.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "o", "lub", "np", "typu", "typ", "rownowazny", "rownowazna", "rownowazne",
        "rownowaznej", "rownowaznego", "rownowaznym", "rownow", "rown",
        "wg", "zgodnie", "z", "i", "oraz", "w", "dla"
    };

    /// <summary>
    /// Keys must match NormalizeNumber output ("7.5", not "7.50"); several B grades share one C
    /// class, e.g. both 37 and 40 give c30/37.
    /// </summary>
    private static readonly Dictionary<string, string> ConcreteBClasses = new(StringComparer.Ordinal)
    {
        ["7.5"] = "c8/10",
        ["10"] = "c8/10",
        ["15"] = "c12/15",
        ["20"] = "c16/20",
        ["25"] = "c20/25",
        ["30"] = "c25/30",
        ["35"] = "c28/35",
        ["37"] = "c30/37",
        ["40"] = "c30/37",
        ["45"] = "c35/45",
        ["50"] = "c40/50"
    };

    /// <summary>
    /// Longest entries come first, so a multi-word entry wins over a shorter entry that is its
    /// prefix; the lookarounds stop a brand from being cut out of the middle of a longer word.
    /// </summary>
    private static readonly Regex BrandPattern = new(
        "(?<![a-z0-9])(?:" +
            string.Join("|", Brands.OrderByDescending(b => b.Length).Select(Regex.Escape)) +
        ")(?![a-z0-9])",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// A diameter word or "fi" only counts when a digit follows, e.g. "sr.12" becomes " fi 12".
    /// </summary>
    [GeneratedRegex(@"(?<![a-z])(?:srednicy|srednica|sr\.|fi\.?)(?=\s*\d)", RegexOptions.CultureInvariant)]
    private static partial Regex DiameterSymbol();

    [GeneratedRegex(@"(\d),(\d)", RegexOptions.CultureInvariant)]
    private static partial Regex DecimalComma();

    [GeneratedRegex(@"\b(?:lub|albo)\s+(?:inny\s+|inne\s+)?rownow\w*\.?|\bnp\.", RegexOptions.CultureInvariant)]
    private static partial Regex EquivalentPhrase();

    /// <summary>
    /// This and the next four patterns accept full and abbreviated forms of one word; the lookahead
    /// needs a space, digit or end so a longer word is not cut.
    /// </summary>
    [GeneratedRegex(@"\b(?:grubosci|grubosc|grub\.?|gr\.)(?=\s|\d|$)", RegexOptions.CultureInvariant)]
    private static partial Regex Thickness();

    [GeneratedRegex(@"\b(?:srednicy|srednica|sr\.)(?=\s|\d|$)", RegexOptions.CultureInvariant)]
    private static partial Regex Diameter();

    [GeneratedRegex(@"\b(?:klasy|klasa|kl\.)(?=\s|\d|$)", RegexOptions.CultureInvariant)]
    private static partial Regex ClassWord();

    [GeneratedRegex(@"\b(?:dlugosci|dlugosc|dl\.)(?=\s|\d|$)", RegexOptions.CultureInvariant)]
    private static partial Regex LengthWord();

    [GeneratedRegex(@"\b(?:szerokosci|szerokosc|szer\.)(?=\s|\d|$)", RegexOptions.CultureInvariant)]
    private static partial Regex WidthWord();

    [GeneratedRegex(@"\b(?:wysokosci|wysokosc|wys\.)(?=\s|\d|$)", RegexOptions.CultureInvariant)]
    private static partial Regex HeightWord();

    [GeneratedRegex(@"\bc\s?(\d{1,2})\s?/\s?(\d{1,2})\b", RegexOptions.CultureInvariant)]
    private static partial Regex ConcreteC();

    [GeneratedRegex(@"\bc\d{1,2}/\d{1,2}\b", RegexOptions.CultureInvariant)]
    private static partial Regex ConcreteCClass();

    /// <summary>
    /// Optional parentheses let "(b20)" go away whole; one decimal digit allows "b7.5".
    /// </summary>
    [GeneratedRegex(@"\(?\bb\s?(\d{1,2}(?:\.\d)?)\b\)?", RegexOptions.CultureInvariant)]
    private static partial Regex ConcreteB();

    /// <summary>
    /// Accepts "a-iii-n", "a iii n" or "a0" and Name rewrites them to "a-iiin" or "a-0".
    /// </summary>
    [GeneratedRegex(@"\ba\s?-?\s?(0|i{1,3})\s?-?\s?(n?)(?![a-z0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex SteelClass();

    [GeneratedRegex(@"\bb\s?500\s?(sp|a|b|c)?(?![a-z0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex SteelB500();

    /// <summary>
    /// Glues dimension chains, dropping a mm or cm written before the separator: "250 mm x 380"
    /// becomes "250x380".
    /// </summary>
    [GeneratedRegex(@"(?<=\d)\s*(?:mm|cm)?\s*[x*]\s*(?=\d)", RegexOptions.CultureInvariant)]
    private static partial Regex DimensionSeparator();

    /// <summary>
    /// A trailing mm after a whole chain is dropped, so an unmarked chain means millimetres;
    /// "250x380 mm" becomes "250x380".
    /// </summary>
    [GeneratedRegex(@"(\d+(?:\.\d+)?(?:x\d+(?:\.\d+)?)+)\s*mm\b", RegexOptions.CultureInvariant)]
    private static partial Regex DimensionTrailingMm();

    [GeneratedRegex(@"(\d)\s+(mm|cm|kg|mpa|kn|m2|m3|kw|m)\b", RegexOptions.CultureInvariant)]
    private static partial Regex NumberUnit();

    /// <summary>
    /// The lookbehind skips numbers inside a chain or decimal, so "25x38cm" stays while "2.5cm"
    /// becomes "25mm".
    /// </summary>
    [GeneratedRegex(@"(?<![\dx.])(\d+(?:\.\d+)?)cm\b", RegexOptions.CultureInvariant)]
    private static partial Regex CentimetreSingle();

    [GeneratedRegex(@"\bfi\s*(\d+(?:\.\d+)?)(?:mm)?\b", RegexOptions.CultureInvariant)]
    private static partial Regex DiameterValue();

    [GeneratedRegex(@"\d+\.\d+", RegexOptions.CultureInvariant)]
    private static partial Regex DecimalNumber();

    /// <summary>
    /// Needs a space before the letter, e.g. "42.5 r" becomes "42.5r".
    /// </summary>
    [GeneratedRegex(@"\b(\d{2}(?:\.5)?)\s+([rn])\b", RegexOptions.CultureInvariant)]
    private static partial Regex CementStrength();

    [GeneratedRegex(@"\bcem\s*-?\s*(iv|v|i{1,3})(?![a-z0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex CementType();

    [GeneratedRegex(@"[^a-z0-9./+\-]", RegexOptions.CultureInvariant)]
    private static partial Regex NonKeyChar();

    /// <summary>
    /// Removes a run of . / + - unless it has letters or digits on both sides, so "c20/25" stays
    /// but a trailing "." or a lone "-" goes.
    /// </summary>
    [GeneratedRegex(@"(?<![a-z0-9])[./+\-]+|[./+\-]+(?![a-z0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex LooseSeparator();

    /// <summary>
    /// Only a label at the very start is removed.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:eto|rms|indeks|index|idx)\s*[:.]?\s*", RegexOptions.CultureInvariant)]
    private static partial Regex IndexPrefix();

    [GeneratedRegex(@"[\s.\-/]", RegexOptions.CultureInvariant)]
    private static partial Regex IndexSeparators();

    /// <summary>
    /// Matching key for a catalog material. <paramref name="aliases"/> is the
    /// tender-name parity table (tender name → family-level name/key); it is
    /// applied AFTER normalisation, so the table keys are normalised forms.
    /// </summary>
    public static string Name(string name, IReadOnlyDictionary<string, string>? aliases = null)
    {
        // Empty folded text returns an empty key without consulting the alias table.
        string value = KnrSearchText.Fold(name);
        if (value.Length == 0) return string.Empty;

        // Symbols become a padded " fi " token so later patterns see a separate word.
        value = value
            .Replace("ø", " fi ", StringComparison.Ordinal)
            .Replace("⌀", " fi ", StringComparison.Ordinal)
            .Replace("φ", " fi ", StringComparison.Ordinal)
            .Replace("ϕ", " fi ", StringComparison.Ordinal);
        value = DiameterSymbol().Replace(value, " fi ");
        // The multiplication sign must become x before DimensionSeparator runs.
        value = value.Replace('×', 'x').Replace('–', '-').Replace('—', '-');
        // Runs before every number pattern, which all expect a dot, e.g. "2,5" becomes "2.5".
        value = DecimalComma().Replace(value, "$1.$2");
        value = EquivalentPhrase().Replace(value, " ");
        value = Thickness().Replace(value, " gr ");
        value = Diameter().Replace(value, " fi ");
        value = ClassWord().Replace(value, " kl ");
        value = LengthWord().Replace(value, " dl ");
        value = WidthWord().Replace(value, " szer ");
        value = HeightWord().Replace(value, " wys ");

        value = BrandPattern.Replace(value, " ");
        // Compacts "c 20 / 25" to "c20/25" first, so ConcreteCClass can detect it.
        value = ConcreteC().Replace(value, m => $"c{m.Groups[1].Value}/{m.Groups[2].Value}");
        bool hasC = ConcreteCClass().IsMatch(value);
        bool isConcrete = value.Contains("beton", StringComparison.Ordinal);
        // With a C class present a B class is redundant and blanked; otherwise in text containing
        // "beton" it is mapped through the table, e.g. "beton b20" becomes "beton c16/20", and an
        // unmapped grade stays.
        if (hasC || isConcrete)
        {
            value = ConcreteB().Replace(value, m =>
                hasC ? " " :
                isConcrete && ConcreteBClasses.TryGetValue(NormalizeNumber(m.Groups[1].Value), out string? c)
                    ? $" {c} "
                    : m.Value);
        }
        // Steel class rewriting is limited to text about steel, bars or reinforcement; the B500
        // rewrite below runs regardless.
        if (value.Contains("stal", StringComparison.Ordinal) ||
            value.Contains("pret", StringComparison.Ordinal) ||
            value.Contains("zbroj", StringComparison.Ordinal))
            value = SteelClass().Replace(value, m => $" a-{m.Groups[1].Value}{m.Groups[2].Value} ");
        value = SteelB500().Replace(value, m => $" b500{m.Groups[1].Value} ");

        // Order matters: chains are compacted before the trailing mm is removed, units are glued
        // before centimetres are scaled, and DiameterValue then absorbs a glued mm, so "fi 12 mm"
        // ends as "fi12".
        value = DimensionSeparator().Replace(value, "x");
        value = DimensionTrailingMm().Replace(value, "$1");
        value = NumberUnit().Replace(value, "$1$2");
        value = CentimetreSingle().Replace(value, m => $"{ScaleNumber(m.Groups[1].Value, 10m)}mm");
        value = DiameterValue().Replace(value, " fi$1 ");
        // Runs after scaling, so "1.20cm" ends as "12mm" and "3.0" as "3".
        value = DecimalNumber().Replace(value, m => NormalizeNumber(m.Value));
        // Type runs before strength: "cem ii 42.5 r" becomes "cem-ii 42.5r".
        value = CementType().Replace(value, "cem-$1");
        value = CementStrength().Replace(value, "$1$2");
        value = NonKeyChar().Replace(value, " ");
        value = LooseSeparator().Replace(value, " ");
        // Splitting on single spaces with empties removed collapses the spacing left by the
        // replacements.
        string[] words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => !StopWords.Contains(t)).ToArray();
        string key = string.Join(' ', words);

        // The alias value is returned as stored, not normalised; a blank value is ignored and the
        // computed key kept.
        return aliases is not null &&
               aliases.TryGetValue(key, out string? family) &&
               !string.IsNullOrWhiteSpace(family)
            ? family
            : key;
    }

    /// <summary>TenderUnits canonical spelling; unknown → folded without spaces and trailing dots.</summary>
    public static string Unit(string unit)
    {
        // "mb" is collapsed to "m", so both share a key.
        if (TenderUnits.TryCanonical(unit, out string canonical))
            return canonical == "mb" ? "m" : canonical;

        // An unknown unit that folds to nothing gets the placeholder "j.m.".
        string value = KnrSearchText.Fold(unit)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .TrimEnd('.');
        return value.Length > 0 ? value : "j.m.";
    }

    /// <summary>Unit grouping: comparable dimensions share a kind, others key on their own spelling.</summary>
    public static string UnitKind(string unit) => Unit(unit) switch
    {
        "kg" or "g" or "t" => "masa",
        "km" or "cm" or "m" => "dlugosc",
        "m2" => "powierzchnia",
        "m3" or "l" => "objetosc",
        var other => other
    };

    /// <summary>Normalised index, or null if it is not exactly 6–10 digits.</summary>
    public static string? Index(string? index)
    {
        // Empty input, including null, gives null.
        string value = KnrSearchText.Fold(index);
        if (value.Length == 0) return null;

        value = IndexPrefix().Replace(value, string.Empty);
        string compact = IndexSeparators().Replace(value, string.Empty);
        // For example "eto: 123-456.78" loses its label and separators and yields "12345678"; any
        // letter left over gives null.
        if (compact.Length is < 6 or > 10 || !compact.All(char.IsAsciiDigit))
            return null;

        return compact;
    }

    /// <summary>
    /// Using UnitKind rather than the unit lets comparable units meet, e.g. items in kg and t share
    /// one key.
    /// </summary>
    public static string? ByName(string type, string name, string unit,
        IReadOnlyDictionary<string, string>? aliases = null)
        => $"{KnrSearchText.Fold(type)}|{Name(name, aliases)}|{UnitKind(unit)}";

    /// <summary>
    /// The "idx:" prefix keeps index keys apart from name keys; an invalid index gives null.
    /// </summary>
    public static string? ByIndex(string type, string? index, string unit)
        => Index(index) is { } normalised
            ? $"{KnrSearchText.Fold(type)}|idx:{normalised}|{UnitKind(unit)}"
            : null;

    /// <summary>
    /// Unsigned invariant parse, then formatting drops trailing zeros: "7.50" becomes "7.5", "20.0"
    /// becomes "20"; unparseable text is returned unchanged.
    /// </summary>
    private static string NormalizeNumber(string value)
        => decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number)
            ? number.ToString("0.##########", CultureInfo.InvariantCulture)
            : value;

    /// <summary>
    /// Same parse and format as NormalizeNumber after multiplying, e.g. "2.5" with factor 10 gives
    /// "25".
    /// </summary>
    private static string ScaleNumber(string value, decimal factor)
        => decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number)
            ? (number * factor).ToString("0.##########", CultureInfo.InvariantCulture)
            : value;
}
