/*
 * Prices each bill line by trying a fixed cascade and keeping the first answer: a KT card turned
 * into RMS components, a fixed price for one glazed window-leaf case, the owner's invoice price, a
 * learned library price, then a keyword market rule. A card is chosen from the book's aliases.
 * Line and alias texts are normalized by Prepare and StripFooter and split into stemmed tokens.
 * They are then scored by exact token share, stem share and long-prefix agreement, while
 * HardConflicts vetoes candidates whose sizes, diameters, widths, glazing, placement or operation
 * contradict the line. IdentityCode fingerprints override both votes. The only shared state is the
 * read-only static rule table, suffix list and stop-word set.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Cysator.Domain;

/// <summary>
/// Prices bill lines from KT card aliases and builds RMS components from complete
/// cards. Lines that stay unpriced are returned unchanged and counted as unknown.
/// </summary>
public static class PrzedmiarKtQuote
{
    /// <summary>
    /// Returns an array with the same length and order as the input, each slot holding either
    /// Match's priced copy or the untouched input line, so priced plus unknown equals lines.Count.
    /// RuleFill falls back to a unit default when no keyword rule matches, so a line is counted
    /// unknown only when its normalized name is empty.
    /// </summary>
    public static PrzedmiarKtQuoteResult Apply(
        IReadOnlyList<PrzedmiarBillLine> lines,
        KtQuoteBook book,
        PrzedmiarQuoteRates rates,
        LearnedQuoteLibrary? learned = null)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(book);
        ArgumentNullException.ThrowIfNull(rates);

        var priced = 0;
        var unknown = 0;
        var result = new PrzedmiarBillLine[lines.Count];

        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            // learned may be null; Match then skips the library step and goes straight to the
            // market rules.
            var match = Match(line, book, rates, learned);
            if (match is null)
            {
                result[index] = line;
                unknown++;
                continue;
            }

            result[index] = match;
            priced++;
        }

        return new PrzedmiarKtQuoteResult(result, priced, unknown);
    }

    /// <summary>The normalized query used by the match.</summary>
    public static string MemoryQuery(string name)
        => StripFooter(Prepare(name ?? string.Empty));

    /// <summary>The normalized unit family used by the match.</summary>
    public static string MemoryUnit(string unit)
        => CardUnit(unit ?? string.Empty);

    /// <summary>
    /// Runs the cascade for one line and returns the first step that answers. It returns null only
    /// when RuleFill does, which happens for an empty normalized name.
    /// </summary>
    private static PrzedmiarBillLine? Match(
        PrzedmiarBillLine line,
        KtQuoteBook book,
        PrzedmiarQuoteRates rates,
        LearnedQuoteLibrary? learned)
    {
        // Aliases, owner prices and cards are compared on this unit key, while RuleFill uses
        // CardUnit and the learned library receives line.Unit as given.
        var unit = MaterialNameKey.Unit(line.Unit);
        // Prepare runs before StripFooter, so the footer markers are searched for in the folded,
        // rejoined text.
        var query = StripFooter(Prepare(line.Name));
        var queryTokens = Tokens(query);
        var hits = new List<AliasHit>();
        var prefixes = new List<(string Code, int Length)>();

        // Each same-unit alias is scored in two ways: prefix agreement between the query and its
        // reference, and token agreement with the alias text and with the alias joined to its card
        // description.
        foreach (var (alias, aliasUnit, code, reference) in book.Aliases)
        {
            if (MaterialNameKey.Unit(aliasUnit) != unit)
            {
                continue;
            }

            // The code may have no card, in which case the described text holds only the alias.
            var norm = book.Find(code);
            var aliasText = Prepare(alias);
            var describedText = Prepare(alias + " " + (norm?.Description ?? string.Empty));
            var overlap = PrefixOverlap(query, Prepare(reference));
            // A prefix hit is kept only when the described text raises no hard conflict; token
            // hits get the same veto later, inside Choose.
            if (overlap > 0 && !HardConflicts(query, queryTokens, describedText))
            {
                prefixes.Add((code, overlap));
            }

            var aliasTokens = Tokens(aliasText);
            var describedTokens = Tokens(describedText);
            // Exact sharing against the alias alone drives ExactScore, while stem sharing against
            // the alias plus description drives StemScore.
            var shared = Count(queryTokens, aliasTokens, false);
            var exact = ExactScore(query, queryTokens, aliasText, aliasTokens, shared);
            // Cover is the share of alias tokens present in the query, forced to 1 when the alias
            // matched by containment; 3 of 4 alias tokens give 0.75. Choose uses it only to
            // separate near-ties.
            var cover = aliasTokens.Count == 0 ? 0m : exact >= 1m ? 1m : (decimal)shared / aliasTokens.Count;
            var describedShared = Count(queryTokens, describedTokens, true);
            var stem = StemScore(query, describedText, queryTokens, describedShared);
            // A hit with neither score positive can never lead a vote, so it is not recorded.
            if (exact <= 0m && stem <= 0m)
            {
                continue;
            }

            hits.Add(new AliasHit(code, exact, cover, stem, describedText));
        }

        var prefix = ChoosePrefix(prefixes);
        var chosen = Choose(query, queryTokens, hits);
        var fingerprint = IdentityCode(query, queryTokens, unit);
        // A fingerprint wins outright. Otherwise the prefix leader is used only when the token
        // vote is empty or names the same card; when the two disagree, the token vote's card is
        // kept by the next step.
        if (fingerprint is null && prefix is not null && (chosen is null || chosen == prefix))
        {
            fingerprint = prefix;
        }

        fingerprint ??= chosen;
        // A card that fails the unit check or has no positive-priced component yields null, and
        // the cascade continues instead of leaving the line unknown.
        var fromNorm = FromNorm(line, book, rates, unit, fingerprint);
        if (fromNorm is not null)
        {
            return fromNorm;
        }

        // This step is checked only after the card step, so a card that does match such a leaf
        // still wins.
        if (GlazedLeafOverPointTwo(query, unit) is { } glazedPrice)
        {
            return line with
            {
                UnitPriceNet = glazedPrice,
                BasisCode = null,
                Components = null,
            };
        }

        // Owner invoice prices are consulted only when no card and no fixed price applied.
        var owner = FromOwner(line, book, query, queryTokens, unit);
        if (owner is not null)
        {
            return owner;
        }

        // The library receives the normalized query but the raw unit. A hit clears any card basis
        // and market flag and marks the line as coming from the library.
        if (learned is not null && learned.TryPrice(query, line.Unit, out var memory))
        {
            return line with
            {
                UnitPriceNet = memory,
                BasisCode = null,
                Components = null,
                MarketRule = false,
                FromLibrary = true,
            };
        }

        return RuleFill(line, query);
    }

    /// <summary>
    /// Keyword rules are tried top to bottom against the normalized query and the first match wins,
    /// so order settles overlaps. For example, "demontaz plytek" takes the demolition rate, not the
    /// tile rate, and "usuniecie z budynku gruzu" takes the removal rule before the generic
    /// usuniecie entry. Patterns are unanchored, so a root also matches inside longer words. Each
    /// entry maps the CardUnit family ("m2", "m3", "m", "szt", "kpl" or "other") to a rate triple.
    /// </summary>
    private static readonly (Regex Pattern, Func<string, MarketRate> Rate)[] Rules =
    [
        (new("przecieranie", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(9m, 1m, 0m)),
        (new("kontener|koszt kontenera|utylizacj", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(0m, 900m, 0m)),
        (new("wywiezienie|usuniecie z budynku gruzu|wywoz", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(35m, 120m, 60m)),
        (new("proba|pomiar|badanie|sprawdzenie|plukanie", RegexOptions.CultureInvariant | RegexOptions.Compiled), unit => unit == "m" ? new(8m, 0m, 3m) : new(70m, 0m, 0m)),
        (new("demonta|rozebranie|zerwanie|skucie|odbicie|wykucie|rozbiork|usuniecie|zdjecie", RegexOptions.CultureInvariant | RegexOptions.Compiled), unit => unit switch { "m2" => new(22m, 0m, 2m), "m3" => new(90m, 0m, 5m), "m" => new(12m, 0m, 0m), "kpl" => new(120m, 0m, 0m), _ => new(40m, 0m, 0m) }),
        (new("listew|okapnik|zawias|nawiewnik|syfon|korkow|przykrecanie", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(25m, 15m, 0m)),
        (new("osprzet", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(45m, 30m, 0m)),
        (new("przewod|kabel", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(6m, 5m, 0m)),
        (new("izolac|uszczeln|hydroizol", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(28m, 30m, 0m)),
        (new("przygotowanie podloa|przygotowanie podloza", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(15m, 8m, 0m)),
        (new("gladz|gladzie", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(22m, 8m, 0m)),
        (new("gipsowo|karton|scianek|scianki|zabudow", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(70m, 55m, 0m)),
        (new("plytk|licowanie|glazur|terakot|gres", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(90m, 80m, 0m)),
        (new("rurocig|rury|rura|kanaliz|pcw|pvc", RegexOptions.CultureInvariant | RegexOptions.Compiled), unit => unit == "m" ? new(38m, 25m, 0m) : new(50m, 40m, 0m)),
        (new("gruntowan", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(3.5m, 2.5m, 0m)),
        (new("malowan", RegexOptions.CultureInvariant | RegexOptions.Compiled), unit => unit == "m" ? new(12m, 5m, 0m) : new(11m, 5m, 0.5m)),
        (new("szpachl", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(22m, 8m, 0m)),
        (new("tynk", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(45m, 20m, 0m)),
        (new("mur|ceg|zamurow", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(70m, 55m, 0m)),
        (new("wylewk|wyrownaw|posadzk|podklad", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(22m, 22m, 2m)),
        (new("panel|wykladzin|parkiet|podlog", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(35m, 65m, 2m)),
        (new("listw|cokol|progow", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(12m, 12m, 0m)),
        (new("klamk|wkladk|zamek|odboj", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(25m, 45m, 0m)),
        (new("drzwi|skrzyd", RegexOptions.CultureInvariant | RegexOptions.Compiled), unit => unit == "m2" ? new(130m, 480m, 0m) : new(130m, 650m, 0m)),
        (new("okn|parapet|podokiennik", RegexOptions.CultureInvariant | RegexOptions.Compiled), unit => unit == "m2" ? new(150m, 400m, 0m) : new(60m, 150m, 0m)),
        (new("wann", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(350m, 1000m, 0m)),
        (new("brodzik|prysznic", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(400m, 1500m, 0m)),
        (new("ustep|miska|kompakt", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(180m, 550m, 0m)),
        (new("umywalk", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(90m, 200m, 0m)),
        (new("zlewozmyw", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(120m, 350m, 0m)),
        (new("bateri", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(70m, 240m, 0m)),
        (new("zawor", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(30m, 35m, 0m)),
        (new("grzejnik", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(120m, 380m, 0m)),
        (new("termostat|glowic", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(40m, 90m, 0m)),
        (new("bruzd|zaprawianie", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(25m, 2m, 3m)),
        (new("rozdzielnic|tablic|obudow", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(200m, 500m, 0m)),
        (new("opraw|plafon|oswietl", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(50m, 100m, 0m)),
        (new("gniazd|lacznik|puszk|wylacznik|przycisk", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(45m, 30m, 0m)),
        (new("kratk|wentylac", RegexOptions.CultureInvariant | RegexOptions.Compiled), _ => new(40m, 30m, 0m)),
    ];

    /// <summary>
    /// Prices by the first matching keyword rule or, failing that, by the unit default, so only an
    /// empty query yields null.
    /// </summary>
    private static PrzedmiarBillLine? RuleFill(PrzedmiarBillLine line, string query)
    {
        if (query.Length == 0)
        {
            return null;
        }

        // The rules see the CardUnit family, not the MaterialNameKey unit used by the matching
        // steps.
        var unit = CardUnit(line.Unit);
        MarketRate rate = default;
        var found = false;
        foreach (var (pattern, rateFor) in Rules)
        {
            if (pattern.IsMatch(query))
            {
                rate = rateFor(unit);
                found = true;
                break;
            }
        }

        if (!found)
        {
            rate = Fallback(unit);
        }

        // Worked example: the first rule's triple (9, 1, 0) gives (9 + 1 × 0.93 × 1.03 + 0) × 1.10
        // = 9.9579 × 1.10 = 10.95369, rounded to 10.95. The m2 fallback (25, 15, 0) gives 39.3685
        // × 1.10 = 43.30535, rounded to 43.31.
        var price = decimal.Round(
            (rate.R + (rate.M * 0.93m * 1.03m) + rate.S) * 1.10m,
            2,
            MidpointRounding.AwayFromZero);
        // Marks the line as rule-priced and drops any basis code and components it arrived with.
        return line with
        {
            BasisCode = null,
            UnitPriceNet = price,
            Components = null,
            MarketRule = true,
        };
    }

    /// <summary>
    /// Used when no keyword rule matches; "szt" and any unrecognized unit share the same triple.
    /// </summary>
    private static MarketRate Fallback(string unit)
        => unit switch
        {
            "m2" => new(25m, 15m, 0m),
            "m3" => new(60m, 20m, 0m),
            "m" => new(15m, 10m, 0m),
            "szt" => new(50m, 60m, 0m),
            "kpl" => new(100m, 150m, 0m),
            _ => new(50m, 60m, 0m),
        };

    /// <summary>
    /// Keeps only ASCII letters and digits of the folded unit, so dots and spaces vanish before the
    /// switch; the remaining spelling maps to a family, and anything unlisted becomes "other". "zl"
    /// and "ryczalt" are grouped with "kpl".
    /// </summary>
    private static string CardUnit(string unit)
    {
        var folded = KnrSearchText.Fold(unit);
        var letters = new StringBuilder(folded.Length);
        foreach (var letter in folded)
        {
            if (char.IsAsciiLetterOrDigit(letter))
            {
                letters.Append(letter);
            }
        }

        return letters.ToString() switch
        {
            "m2" or "mkw" => "m2",
            "m3" or "mszesc" => "m3",
            "mb" or "m" => "m",
            "szt" or "sztuka" => "szt",
            "zl" or "kpl" or "komplet" or "ryczalt" => "kpl",
            _ => "other",
        };
    }

    /// <summary>
    /// One scored alias: Exact and Stem are the two vote scores, Cover breaks near-ties, and
    /// Described is the alias-plus-description text the conflict checks read.
    /// </summary>
    private readonly record struct AliasHit(string Code, decimal Exact, decimal Cover, decimal Stem, string Described);

    /// <summary>
    /// Builds an RMS breakdown from the card named by code. It keeps only components with a
    /// positive price and returns null if none remain, so the cascade moves on. Only BasisCode and
    /// Components are set; UnitPriceNet stays as the input line had it.
    /// </summary>
    private static PrzedmiarBillLine? FromNorm(
        PrzedmiarBillLine line,
        KtQuoteBook book,
        PrzedmiarQuoteRates rates,
        string unit,
        string? code)
    {
        if (code is null)
        {
            return null;
        }

        var norm = book.Find(code);
        // UnitsMatch admits one cross-unit card; otherwise a card of another unit is rejected,
        // even when it came from a fingerprint.
        if (norm is null || !UnitsMatch(code, unit, norm.Unit))
        {
            return null;
        }

        var components = new List<PrzedmiarRmsComponent>();
        foreach (var entry in norm.Components)
        {
            // Robocizna a live Cysator.Cost stawka; m-g / wskaźnik / — → bill's median.
            var price = entry.Type == "R" ? rates.LaborPerHour : entry.MedianPrice;
            // The property pattern rejects a null price as well as zero and negative ones.
            if (price is > 0m)
            {
                components.Add(new(entry.Type, entry.Name, entry.Unit, entry.Norm, price.Value));
            }
        }

        return components.Count == 0
            ? null
            : line with
            {
                BasisCode = norm.Code,
                Components = components,
            };
    }

    /// <summary>The owner's own invoice net price for an item. Accepted only when its text
    /// shares a long enough prefix with the bill line, the unit matches, no hard conflict
    /// applies, and no equally supported price disagrees.</summary>
    private static PrzedmiarBillLine? FromOwner(
        PrzedmiarBillLine line,
        KtQuoteBook book,
        string query,
        HashSet<string> queryTokens,
        string unit)
    {
        KtOwnerPrice? chosen = null;
        var chosenOverlap = 0;
        var ambiguous = false;
        foreach (var price in book.OwnerPrices)
        {
            if (MaterialNameKey.Unit(price.Unit) != unit)
            {
                continue;
            }

            var known = Prepare(price.Text);
            var overlap = PrefixOverlap(query, known);
            if (overlap == 0 || HardConflicts(query, queryTokens, known))
            {
                continue;
            }

            // A longer prefix wins, and on an equal prefix the price seen on more documents wins.
            // A new leader clears any ambiguity recorded against the previous one.
            if (chosen is null || overlap > chosenOverlap || (overlap == chosenOverlap && price.Documents > chosen.Value.Documents))
            {
                chosen = price;
                chosenOverlap = overlap;
                ambiguous = false;
            }
            else if (overlap == chosenOverlap && price.Documents == chosen.Value.Documents && price.Price != chosen.Value.Price)
            {
                ambiguous = true;
            }
        }

        // An ambiguous or empty result passes the line on to the learned library and the market
        // rules.
        if (ambiguous || chosen is null)
        {
            return null;
        }

        return line with
        {
            UnitPriceNet = chosen.Value.Price,
            BasisCode = null,
            Components = null,
        };
    }


    /// <summary>The card whose reference shares the longest prefix with the line, when that
    /// lead is at least 12 characters and no other card reaches it.</summary>
    private static string? ChoosePrefix(List<(string Code, int Length)> hits)
    {
        // Reduces the hits to each code's longest overlap before ranking the codes.
        var best = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (code, length) in hits)
        {
            if (!best.TryGetValue(code, out var current) || length > current)
            {
                best[code] = length;
            }
        }

        string? leader = null;
        var lead = 0;
        var second = 0;
        foreach (var (code, length) in best)
        {
            if (length > lead)
            {
                second = lead;
                lead = length;
                leader = code;
            }
            else if (length > second)
            {
                second = length;
            }
        }

        // A tie for the lead sets second equal to lead and gives null. Codes at 30 and 18 return
        // the first code; codes at 20 and 20 return none.
        return leader is not null && lead >= 12 && lead != second ? leader : null;
    }

    /// <summary>
    /// Returns the length of the shorter text when one trimmed text starts with the other, else 0;
    /// trailing dashes, dots, commas and semicolons on the known text are ignored. Both texts must
    /// reach 12 characters. Identical texts count from 12, but a strict prefix counts only from 24.
    /// For example, a 30-character reference at the start of a 50-character query gives 30, and a
    /// 16-character one gives 0.
    /// </summary>
    private static int PrefixOverlap(string query, string known)
    {
        query = query.Trim();
        known = known.Trim().TrimEnd('-', ' ', '.', ',', ';');
        if (query.Length < 12 || known.Length < 12)
        {
            return 0;
        }

        var shorter = Math.Min(query.Length, known.Length);
        var isPrefix = string.Equals(query, known, StringComparison.Ordinal)
            || query.StartsWith(known, StringComparison.Ordinal)
            || known.StartsWith(query, StringComparison.Ordinal);
        if (!isPrefix)
        {
            return 0;
        }

        // A bare title reference matching a less specific alias prefix ("Grunt
        // gruntujący. Dwuskładnikowa emulsja asfaltowo-polimerowa", alias
        // "Grunt gruntujący") is coincidence, not agreement.
        return !string.Equals(query, known, StringComparison.Ordinal) && shorter < 24 ? 0 : shorter;
    }

    private static string StripFooter(string text)
    {
        // A work summary or an additional measurement section ends the item; everything up to
        // its header is the item itself. Applied on this copy only: the visible row keeps the
        // line exactly as it arrived.
        foreach (var marker in new[] { "zestawienie prac", "obmiar dodatkowy" })
        {
            // Each marker cuts at its first occurrence, so when both appear the item ends before
            // whichever comes earlier.
            var at = text.IndexOf(marker, StringComparison.Ordinal);
            if (at >= 0)
            {
                text = text[..at];
            }
        }

        return text.Trim();
    }

    /// <summary>
    /// Votes for a card in three stages, each needing a top score of at least 0.5 and a lead of at
    /// least 0.15. The first stage compares exact scores among hits free of hard conflicts. If that
    /// leader is strong but not clear, the second stage compares the cover of close contenders. The
    /// last stage compares stem scores among hits free of any conflict, wall and ceiling placement
    /// included. It returns null when no stage is decisive.
    /// </summary>
    private static string? Choose(
        string query,
        HashSet<string> queryTokens,
        List<AliasHit> hits)
    {
        var eligible = new List<AliasHit>();
        foreach (var hit in hits)
        {
            if (!HardConflicts(query, queryTokens, hit.Described))
            {
                eligible.Add(hit);
            }
        }

        var exact = Winner(eligible.Select(hit => (hit.Code, hit.Exact)));
        if (exact.Score >= 0.5m && exact.Margin >= 0.15m)
        {
            return exact.Code;
        }

        // Strong but contested: codes within 0.15 of the leader stay in. Each keeps the best cover
        // among its near-top hits that also pass the placement check, and a code with no such hit
        // drops out.
        if (exact.Score >= 0.5m)
        {
            var survivors = new List<(string Code, decimal Score)>();
            foreach (var code in eligible.Select(hit => hit.Code).Distinct(StringComparer.Ordinal))
            {
                var score = eligible.Where(hit => hit.Code == code).Max(hit => hit.Exact);
                if (exact.Score - score >= 0.15m)
                {
                    continue;
                }

                var covered = false;
                decimal cover = 0m;
                foreach (var hit in eligible)
                {
                    if (hit.Code != code || exact.Score - hit.Exact >= 0.15m || Conflicts(query, queryTokens, hit.Described))
                    {
                        continue;
                    }

                    covered = true;
                    cover = Math.Max(cover, hit.Cover);
                }

                if (covered)
                {
                    survivors.Add((code, cover));
                }
            }

            // A single survivor wins with no further threshold, whatever its cover.
            if (survivors.Count == 1)
            {
                return survivors[0].Code;
            }

            if (survivors.Count > 1)
            {
                // For example, exact scores of 0.6 and 0.5 are too close, but covers of 1.0 and
                // 0.4 then pick the first code.
                var tie = Winner(survivors);
                if (tie.Margin >= 0.15m && tie.Score >= 0.5m)
                {
                    return tie.Code;
                }
            }
        }

        // This stage reads all hits rather than only the eligible ones, but Conflicts includes the
        // hard conflicts, so it excludes at least as much.
        var stem = Winner(hits.Where(hit => !Conflicts(query, queryTokens, hit.Described)).Select(hit => (hit.Code, hit.Stem)));
        return stem.Score >= 0.5m && stem.Margin >= 0.15m ? stem.Code : null;
    }

    /// <summary>
    /// Reduces scores to each code's maximum and returns the leading code, its score and its lead
    /// over the runner-up. With a single code the margin equals its score. With no positive score
    /// the code is null and both numbers are 0. Tied leaders give margin 0, so they never pass a
    /// 0.15 margin check.
    /// </summary>
    private static (string? Code, decimal Score, decimal Margin) Winner(IEnumerable<(string Code, decimal Score)> scores)
    {
        var best = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var (code, score) in scores)
        {
            if (!best.TryGetValue(code, out var current) || score > current)
            {
                best[code] = score;
            }
        }

        string? leader = null;
        decimal first = 0m;
        decimal second = 0m;
        foreach (var (code, score) in best)
        {
            if (score > first)
            {
                second = first;
                first = score;
                leader = code;
            }
            else if (score > second)
            {
                second = score;
            }
        }

        return (leader, first, first - second);
    }

    private static decimal ExactScore(
        string query,
        HashSet<string> queryTokens,
        string alias,
        HashSet<string> aliasTokens,
        int shared)
    {
        // A long alias of at least 20 characters that sits inside the query, or contains it,
        // counts as a full match.
        if (alias.Length >= 20
            && (query.Contains(alias, StringComparison.Ordinal)
                || alias.Contains(query, StringComparison.Ordinal)))
        {
            return 1m;
        }

        // Otherwise the score is the share of query tokens found exactly in the alias, with at
        // least two required; 3 shared of 5 query tokens gives 0.6. Dividing by query tokens means
        // a long bill line needs more shared words to reach 0.5.
        return shared >= 2 && queryTokens.Count > 0 && aliasTokens.Count > 0
            ? (decimal)shared / queryTokens.Count
            : 0m;
    }

    private static decimal StemScore(
        string query,
        string described,
        HashSet<string> queryTokens,
        int shared)
    {
        // A cable match needs a shared cross-section, a cable word in the line and a cable word in
        // the description. A line reading "przewod ydyp 3x2,5", prepared to 3x25, against a
        // description with "3x25" and "przewod" qualifies.
        var cable = SectionsOverlap(CableSections(query), CableSections(described)) &&
            HasRoot(queryTokens, "przewod", "ydyp", "ydy") &&
            (described.Contains("przewod", StringComparison.Ordinal)
             || described.Contains("ydyp", StringComparison.Ordinal)
             || described.Contains("kabelkow", StringComparison.Ordinal));
        var tile =
            SectionsOverlap(TileSizes(query), TileSizes(described))
            && query.Contains("plyt", StringComparison.Ordinal)
            && described.Contains("plyt", StringComparison.Ordinal);

        // 0.9 clears the 0.5 threshold on its own, yet another sized card scoring 0.9 removes the
        // 0.15 margin.
        if (cable || tile)
        {
            return 0.9m;
        }

        // Otherwise the score is the share of query tokens matched by stem, with at least two
        // needed.
        return shared >= 2 && queryTokens.Count > 0 ? (decimal)shared / queryTokens.Count : 0m;
    }

    private static string Prepare(string text)
    {
        // Hyphenated technology names are split at letters in print ("polime-
        // rowo-asfaltowa"); rejoining them here keeps the whole product name
        // intact. Digit ranges and an intentional indent keep their hyphens.
        var folded = JoinLetterHyphen(KnrSearchText.Fold(text)).Replace('×', 'x');
        // Besides rejoining hyphens, the text gets × turned into x so dimensions read alike. At
        // the end, every "scien" is rewritten as "scian"; HasPlace relies on that form.
        var builder = new StringBuilder(folded.Length);
        for (var index = 0; index < folded.Length; index++)
        {
            // Only one digit on each side of the x is inspected. "10x2,5" still becomes "10x25",
            // because the leading 1 was already copied on the previous pass.
            var decimalDimension = char.IsDigit(folded[index]) && index + 3 < folded.Length &&
                folded[index + 1] == 'x' && char.IsDigit(folded[index + 2]) &&
                folded[index + 3] is ',' or '.';
            if (decimalDimension && index + 4 < folded.Length && char.IsDigit(folded[index + 4]))
            {
                // A decimal second dimension ("3x2,5") collapses to "3x25".
                builder.Append(folded[index]).Append('x').Append(folded[index + 2]).Append(folded[index + 4]);
                index += 4;
            }
            else
            {
                builder.Append(folded[index]);
            }
        }

        return builder.ToString().Replace("scien", "scian", StringComparison.Ordinal);
    }

    /// <summary>Removes a hyphen printed between two letters by a typesetter — a ligature break,
    /// not punctuation: specs carry whole product names ("polimerowo-asfaltowa",
    /// "polipropylenowy") that must key identically to the bill and the workbook. Digit ranges,
    /// dimension separators and an intentional break surrounded by spaces keep their hyphen.</summary>
    private static string JoinLetterHyphen(string text)
    {
        var builder = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            // "polimerowo-asfaltowa" becomes "polimerowoasfaltowa", while "10-20" and " - " keep
            // their hyphen because a digit or a space touches it.
            if (text[index] == '-' && index > 0 && index + 1 < text.Length &&
                char.IsLetter(text[index - 1]) && char.IsLetter(text[index + 1]))
            {
                continue;
            }

            builder.Append(text[index]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// The placement check is added only for token hits in Choose; prefix and owner matches use
    /// HardConflicts alone.
    /// </summary>
    private static bool Conflicts(string query, HashSet<string> queryTokens, string candidate)
        => HardConflicts(query, queryTokens, candidate) || PlaceConflicts(queryTokens, Tokens(candidate));

    /// <summary>
    /// Vetoes a candidate text whose wording contradicts the line; any single check returning true
    /// is enough. Size, width and diameter checks fire only when both sides state a value of that
    /// kind and none is shared, so a line with no sizes never conflicts on size.
    /// </summary>
    private static bool HardConflicts(string query, HashSet<string> queryTokens, string candidate)
    {
        var candidateTokens = Tokens(candidate);
        if (ListwaConflicts(queryTokens, candidateTokens)
            || MethodConflicts(queryTokens, candidateTokens, candidate))
        {
            return true;
        }

        var section = CableSections(query);
        var leadSection = CableSections(candidate);
        if (section.Count > 0 && leadSection.Count > 0 && !SectionsOverlap(section, leadSection))
        {
            return true;
        }

        var tile = TileSizes(query);
        var tileSection = TileSizes(candidate);
        if (tile.Count > 0 && tileSection.Count > 0 && !SectionsOverlap(tile, tileSection))
        {
            return true;
        }

        if (query.Contains("skrzydl", StringComparison.Ordinal)
            && candidate.Contains("skrzydl", StringComparison.Ordinal))
        {
            // A window leaf priced with no glass at all ("skrzydla okienne
            // jednodzielne oscieznicowe" against "... szklone oscieznicowe,
            // powierzchnia szkla do 0,2 m2") shares its whole wording and would
            // hand a windowless leaf a glazed card and its labour.
            if (query.Contains("szklon", StringComparison.Ordinal)
                != candidate.Contains("szklon", StringComparison.Ordinal)
                || (GlassUpToPointTwo(query) && !GlassUpToPointTwo(candidate)))
            {
                return true;
            }
        }

        // A leaf line that does not say peln rejects a candidate leaf that does.
        if (query.Contains("skrzydl", StringComparison.Ordinal)
            && !query.Contains("peln", StringComparison.Ordinal)
            && candidate.Contains("skrzydl", StringComparison.Ordinal)
            && candidate.Contains("peln", StringComparison.Ordinal))
        {
            return true;
        }

        // Single-part and two-part wording exclude each other in both directions.
        if (query.Contains("jednodziel", StringComparison.Ordinal)
            && candidate.Contains("dwudziel", StringComparison.Ordinal))
        {
            return true;
        }

        if (query.Contains("dwudziel", StringComparison.Ordinal)
            && candidate.Contains("jednodziel", StringComparison.Ordinal))
        {
            return true;
        }

        if (OrderConflicts(queryTokens, candidateTokens) || ZeroingConflicts(queryTokens, candidateTokens))
        {
            return true;
        }

        // "Przygotowanie zapraw" prepares mortar already at the wall. A chase
        // card removes and skims it; its labour contradicts the bill operation.
        if (query.Contains("przygotowanie", StringComparison.Ordinal)
            && query.Contains("zapraw", StringComparison.Ordinal)
            && (candidate.Contains("rozebr", StringComparison.Ordinal)
                || candidate.Contains("rozbiork", StringComparison.Ordinal)
                || candidate.Contains("skuc", StringComparison.Ordinal))
            && !candidate.Contains("przygotowanie", StringComparison.Ordinal))
        {
            return true;
        }

        // A floor-washing line rejects a window-washing card that never mentions floors. In the
        // other direction, a window-only line rejects any card that mentions floors.
        if (WashesFloor(queryTokens) && WashesGlass(candidateTokens)
            && !WashesFloor(candidateTokens))
        {
            return true;
        }

        if (WashesGlass(queryTokens) && !WashesFloor(queryTokens) && WashesFloor(candidateTokens))
        {
            return true;
        }

        var width = Widths(query);
        var leadWidth = Widths(candidate);
        if (width.Count > 0 && leadWidth.Count > 0 && !SectionsOverlap(width, leadWidth))
        {
            return true;
        }

        var diameter = Diameters(query);
        var leadDiameter = Diameters(candidate);
        // By operator precedence this is two separate vetoes: the diameters disagree, or the line
        // mentions plyt and the candidate does not.
        return diameter.Count > 0 && leadDiameter.Count > 0
            && !SectionsOverlap(diameter, leadDiameter)
            || HasRoot(queryTokens, "plyt") && !HasRoot(candidateTokens, "plyt");
    }

    /// <summary>Known item fingerprints mapped to fixed cards.
    /// These override the token vote; each applies only to its own unit.</summary>
    private static string? IdentityCode(string query, HashSet<string> queryTokens, string unit)
    {
        // The line must state exactly one diameter and it must be 20; a line giving ø20 and ø25
        // does not match this fingerprint.
        if (unit == "m"
            && HasRoot(queryTokens, "poliprop")
            && (HasRoot(queryTokens, "rurociag", "rury", "rur")
                || query.Contains("rur", StringComparison.Ordinal))
            && Diameters(query).SetEquals(["20"]))
        {
            return "KT-06.010";
        }

        // A line with no diameter fails, and so does one stating any diameter other than 15, 20 or
        // 25.
        if (unit == "m"
            && HasRoot(queryTokens, "demontaz")
            && !HasRoot(queryTokens, "wymian", "montaz")
            && HasRoot(queryTokens, "ocynk")
            && HasRoot(queryTokens, "rurociag", "rury", "rur")
            && DiameterSubset(query, "15", "20", "25"))
        {
            return "KT-01.032";
        }

        if (unit == "m2" && HasRoot(queryTokens, "grunt")
            && HasRoot(queryTokens, "uszczeln"))
        {
            return "KT-10.003";
        }

        // Accepts the "prob" and "proba" unit keys; UnitsMatch then lets this card's szt unit
        // pass.
        if ((unit is "prob" or "proba") && HasRoot(queryTokens, "roznic"))
        {
            return "KT-08.006";
        }

        if (unit == "m2" && HasRoot(queryTokens, "myci")
            && HasRoot(queryTokens, "posadz"))
        {
            return "KT-04.007";
        }

        // Name agreement is necessary but not sufficient: a humidity or
        // splashproof line is a different product from an indoor task fitting.
        if (unit == "szt"
            && HasRoot(queryTokens, "plafon")
            && HasRoot(queryTokens, "opraw", "oswietlen", "led")
            && !query.Contains("ip44", StringComparison.Ordinal)
            && !HasRoot(queryTokens, "bryzg"))
        {
            return "KT-07.014";
        }

        if (unit == "szt" && HasRoot(queryTokens, "klam")
            && HasRoot(queryTokens, "szyld"))
        {
            return "KT-05.014";
        }

        return null;
    }

    /// <summary>
    /// billUnit is already a MaterialNameKey unit, and the card's unit goes through the same key
    /// before the comparison.
    /// </summary>
    private static bool UnitsMatch(string code, string billUnit, string normUnit)
    {
        var costUnit = MaterialNameKey.Unit(normUnit);
        // "prób" is an item count: the test card priced per szt still fits a bill counted in tests.
        return costUnit == billUnit
               || code == "KT-08.006" && costUnit == "szt" && (billUnit is "prob" or "proba");
    }

    private static bool WashesFloor(HashSet<string> tokens)
        => HasRoot(tokens, "posadz");

    private static bool WashesGlass(HashSet<string> tokens)
        => HasRoot(tokens, "okien", "okno", "okna");

    /// <summary>"Wymiana skrzydła okiennego jednodzielnego oscieżnicowego szklonego, powierzchnia
    /// szkła ponad 0,2 m2" — a single-part leaf with glass above 0,2 m2 has no card; it takes a
    /// fixed unit price.</summary>
    private static decimal? GlazedLeafOverPointTwo(string query, string unit)
    {
        // Requires an m2 unit, both skrzydl and jednodziel, an above-0.2 phrase in one of three
        // spellings, and no up-to-0.2 phrase. A line carrying both phrases gets no fixed price.
        if (unit != "m2" || !query.Contains("skrzydl", StringComparison.Ordinal)
            || !query.Contains("jednodziel", StringComparison.Ordinal)
            || (!query.Contains("ponad 0.2", StringComparison.Ordinal)
                && !query.Contains("ponad 0,2", StringComparison.Ordinal)
                && !query.Contains("ponad 02", StringComparison.Ordinal))
            || GlassUpToPointTwo(query))
        {
            return null;
        }

        return 244.85m;
    }

    /// <summary>
    /// Accepts a dot, a comma or no separator, since prepared text may carry any of them.
    /// </summary>
    private static bool GlassUpToPointTwo(string text)
        => text.Contains("do 0.2", StringComparison.Ordinal)
           || text.Contains("do 0,2", StringComparison.Ordinal)
           || text.Contains("do 02", StringComparison.Ordinal);

    /// <summary>
    /// True only when the line states at least one diameter and all of them are allowed. Found {15,
    /// 20} passes for 15, 20, 25; {20, 32} fails.
    /// </summary>
    private static bool DiameterSubset(string query, params string[] allowed)
    {
        var found = Diameters(query);
        if (found.Count == 0)
        {
            return false;
        }

        foreach (var diameter in found)
        {
            var accepted = false;
            foreach (var allowedDiameter in allowed)
            {
                if (diameter == allowedDiameter)
                {
                    accepted = true;
                    break;
                }
            }

            if (!accepted)
            {
                return false;
            }
        }

        return true;
    }

    private static HashSet<string> Widths(string text)
    {
        // Centimetre wall widths: "otwory o śr. 10 cm" is a through-hole across
        // a 15/30 cm wall, never the 20 *mm* branch-hole card. Only widths that
        // do not continue as a word, and not in milli-/micrometres (mm/µm).
        var found = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index + 1 < text.Length; index++)
        {
            // Looks for "cm" not followed by a letter, steps back over spaces and dots, and reads
            // the digits before them. "10 cm" gives "10", while "150 cm" is dropped for being
            // above 100.
            if (text[index] != 'c' || text[index + 1] != 'm' ||
                (index + 2 < text.Length && char.IsLetter(text[index + 2])))
            {
                continue;
            }

            var back = index - 1;
            while (back >= 0 && text[back] is ' ' or '.')
            {
                back--;
            }

            if (back < 0 || !char.IsDigit(text[back]))
            {
                continue;
            }

            var end = back + 1;
            while (back >= 0 && char.IsDigit(text[back]))
            {
                back--;
            }

            var value = 0;
            for (var i = back + 1; i < end; i++)
            {
                value = value * 10 + (text[i] - '0');
            }

            if (value is >= 1 and <= 100)
            {
                found.Add(value.ToString(CultureInfo.InvariantCulture));
            }
        }

        return found;
    }

    /// <summary>
    /// Collects numbers from 8 to 500 that follow a ø or φ sign, or the letters sr at a word start.
    /// An optional dot, spaces and a word starting "zewn" may sit between the marker and the
    /// number. "sr. zewn. 32" gives 32 and "ø20" gives 20, while "sr 6" is ignored for being under
    /// 8.
    /// </summary>
    private static HashSet<string> Diameters(string text)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < text.Length; index++)
        {
            var isDiameterSign = text[index] is 'ø' or 'φ';
            var word = !isDiameterSign && IsDiameterWord(text, index);
            if (!isDiameterSign && !word)
            {
                continue;
            }

            var start = isDiameterSign ? index + 1 : index + 2;
            if (!isDiameterSign && start < text.Length && text[start] == '.')
            {
                start++;
            }

            while (start < text.Length && text[start] is ' ' or '.')
            {
                start++;
            }

            if (!isDiameterSign && start + 4 <= text.Length && text.AsSpan(start, 4).SequenceEqual("zewn"))
            {
                start += 4;
                while (start < text.Length && (char.IsLetter(text[start]) || text[start] is ' ' or '.'))
                {
                    start++;
                }
            }

            if (start >= text.Length || !char.IsDigit(text[start]))
            {
                continue;
            }

            var value = ReadNumber(text, ref start);
            if (value is >= 8 and <= 500)
            {
                found.Add(value.ToString(CultureInfo.InvariantCulture));
            }

            // Resumes after the number so its digits are not rescanned.
            index = start - 1;
        }

        return found;
    }

    /// <summary>
    /// Only the two letters are tested; Diameters then needs a digit after optional punctuation, so
    /// a word such as "srednica" contributes nothing.
    /// </summary>
    private static bool IsDiameterWord(string text, int index)
        => (index == 0 || !char.IsLetter(text[index - 1])) &&
           index + 2 <= text.Length && text[index] == 's' && text[index + 1] == 'r';

    /// <summary>
    /// A conflict needs one side naming walls but not ceilings and the other naming ceilings but
    /// not walls. A side naming both, or neither, never conflicts.
    /// </summary>
    private static bool PlaceConflicts(HashSet<string> queryTokens, HashSet<string> candidateTokens)
    {
        var wallQuery = HasPlace(queryTokens, false);
        var ceilingQuery = HasPlace(queryTokens, true);
        var wallCandidate = HasPlace(candidateTokens, false);
        var ceilingCandidate = HasPlace(candidateTokens, true);
        return wallQuery && !ceilingQuery && ceilingCandidate && !wallCandidate
               || ceilingQuery && !wallQuery && wallCandidate && !ceilingCandidate;
    }

    /// <summary>
    /// Tokens starting przyscian are skipped so wall-adjacent items do not count as walls. Walls
    /// are tokens starting scian; ceilings are tokens starting strop or sufit.
    /// </summary>
    private static bool HasPlace(HashSet<string> tokens, bool ceiling)
    {
        foreach (var token in tokens)
        {
            if (token.StartsWith("przyscian", StringComparison.Ordinal))
            {
                continue;
            }

            if (!ceiling && token.StartsWith("scian", StringComparison.Ordinal)
                || ceiling && (token.StartsWith("strop", StringComparison.Ordinal)
                               || token.StartsWith("sufit", StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ZeroingConflicts(HashSet<string> queryTokens, HashSet<string> candidateTokens)
    {
        // Exactly one side mentioning zerowan is a conflict; both or neither is not.
        var queryZeroing = HasRoot(queryTokens, "zerowan");
        var candidateZeroing = HasRoot(candidateTokens, "zerowan");
        return queryZeroing != candidateZeroing && (queryZeroing || candidateZeroing);
    }

    private static bool OrderConflicts(HashSet<string> queryTokens, HashSet<string> candidateTokens)
    {
        // Applies only when both texts concern pomiar or zerowan. Then a first-only text and a
        // next-only text exclude each other.
        if (!HasRoot(queryTokens, "pomiar", "zerowan")
            || !HasRoot(candidateTokens, "pomiar", "zerowan"))
        {
            return false;
        }

        var queryNext = HasRoot(queryTokens, "nastepn", "kolejn");
        var queryFirst = HasRoot(queryTokens, "pierwsz");
        var candidateNext = HasRoot(candidateTokens, "nastepn", "kolejn");
        var candidateFirst = HasRoot(candidateTokens, "pierwsz");
        return queryNext && !queryFirst && candidateFirst && !candidateNext
               || queryFirst && !queryNext && candidateNext && !candidateFirst;
    }

    private static bool ListwaConflicts(HashSet<string> queryTokens, HashSet<string> candidateTokens)
    {
        // A floor- or wall-skirting text and a threshold text exclude each other only when each
        // names just its own kind.
        var queryFloor = HasRoot(queryTokens, "przypodlog", "przyscian");
        var queryThreshold = HasRoot(queryTokens, "progow");
        var candidateFloor = HasRoot(candidateTokens, "przypodlog", "przyscian");
        var candidateThreshold = HasRoot(candidateTokens, "progow");
        return queryFloor && !queryThreshold && candidateThreshold && !candidateFloor
               || queryThreshold && !queryFloor && candidateFloor && !candidateThreshold;
    }

    private static bool MethodConflicts(
        HashSet<string> queryTokens,
        HashSet<string> candidateTokens,
        string candidate)
    {
        // A chase or plaster text excludes a conduit text when each names only its own method. The
        // candidate also counts as conduit when its raw text contains wciagan, even outside a
        // token match.
        var queryChase = HasRoot(queryTokens, "tynk", "bruzd", "wtynkow");
        var queryConduit = IsConduit(queryTokens);
        var candidateChase = HasRoot(candidateTokens, "tynk", "bruzd", "wtynkow");
        var candidateConduit = IsConduit(candidateTokens)
                               || candidate.Contains("wciagan", StringComparison.Ordinal);
        return queryChase && !queryConduit && candidateConduit && !candidateChase
               || queryConduit && !queryChase && candidateChase && !candidateConduit;
    }

    private static bool IsConduit(HashSet<string> tokens)
    {
        // A token counts when it contains wciagan or stems to a pipe root; for example "rurki"
        // stems to "rurk".
        foreach (var token in tokens)
        {
            if (token.Contains("wciagan", StringComparison.Ordinal))
            {
                return true;
            }

            var stem = Stem(token);
            if (stem is "rur" or "rurk")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An empty set on either side gives false, which is why callers test both counts before
    /// treating no overlap as a conflict.
    /// </summary>
    private static bool SectionsOverlap(HashSet<string> left, HashSet<string> right)
    {
        foreach (var section in left)
        {
            if (right.Contains(section))
            {
                return true;
            }
        }

        return false;
    }

    private static HashSet<string> CableSections(string text) => Sizes(text, true);

    private static HashSet<string> TileSizes(string text) => Sizes(text, false);

    /// <summary>
    /// Reads each NxM pair that begins at the start of a digit run. Pairs where both numbers are at
    /// least 10 are tile sizes and the rest are cable cross-sections: "30x60" is a tile size, and
    /// "3x25" is a cross-section.
    /// </summary>
    private static HashSet<string> Sizes(string text, bool cable)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        for (var start = 0; start < text.Length; start++)
        {
            if (!char.IsDigit(text[start]) || start > 0 && char.IsDigit(text[start - 1]))
            {
                continue;
            }

            var index = start;
            var first = ReadNumber(text, ref index);
            if (index >= text.Length || text[index] != 'x')
            {
                continue;
            }

            index++;
            if (index >= text.Length || !char.IsDigit(text[index]))
            {
                continue;
            }

            var second = ReadNumber(text, ref index);
            if ((first >= 10 && second >= 10) != cable)
            {
                found.Add(first.ToString(CultureInfo.InvariantCulture)
                          + "x" + second.ToString(CultureInfo.InvariantCulture));
            }

            // Continues just past the second number, so in "3x25x40" the 25 is not reused to start
            // another pair.
            start = index - 1;
        }

        return found;
    }

    /// <summary>
    /// Advances index past the digit run and returns its value; with no digit at index it returns 0
    /// and leaves index unchanged.
    /// </summary>
    private static int ReadNumber(string text, ref int index)
    {
        var value = 0;
        while (index < text.Length && char.IsDigit(text[index]))
        {
            value = value * 10 + text[index] - '0';
            index++;
        }

        return value;
    }

    // Counts query tokens found in the other set, exactly or by stem.
    private static int Count(HashSet<string> queryTokens, HashSet<string> others, bool stem)
    {
        // Each query token counts at most once, however many tokens in the other set it matches.
        var shared = 0;
        foreach (var token in queryTokens)
        {
            if (stem ? HitsStem(token, others) : others.Contains(token))
            {
                shared++;
            }
        }

        return shared;
    }

    /// <summary>
    /// Matches exactly, by equal stems, or by stems of at least 4 characters that differ in length
    /// by at most 2 where one starts the other. "plytki" stems to "plyt" and "plytkami" to "plytk",
    /// and the two match.
    /// </summary>
    private static bool HitsStem(string token, HashSet<string> others)
    {
        var stem = Stem(token);
        foreach (var other in others)
        {
            if (token == other)
            {
                return true;
            }

            var otherStem = Stem(other);
            if (stem == otherStem)
            {
                return true;
            }

            if (stem.Length >= 4 && otherStem.Length >= 4 && Math.Abs(stem.Length - otherStem.Length) <= 2
                && (stem.StartsWith(otherStem, StringComparison.Ordinal)
                    || otherStem.StartsWith(stem, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Roots are prefixes of the token or of its stem, so "posadz" covers both posadzka and
    /// posadzki.
    /// </summary>
    private static bool HasRoot(HashSet<string> tokens, params string[] roots)
    {
        foreach (var token in tokens)
        {
            foreach (var root in roots)
            {
                if (token.StartsWith(root, StringComparison.Ordinal)
                    || Stem(token).StartsWith(root, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Tried in list order and the first fitting ending is removed, so longer endings come before
    /// the shorter ones they end with, such as "anie" before "ie" and "e".
    /// </summary>
    private static readonly string[] Suffixes =
    [
        "owych", "anie", "enie", "ynie", "ami", "ach", "owi", "owe", "owy", "owa", "ych", "ich",
        "ego", "emu", "em", "ie", "ia", "ek", "ka", "ki", "om", "ow", "a", "e", "i", "y", "u",
    ];

    /// <summary>
    /// Removes at most one suffix, and only if at least 4 characters remain. "malowanie" becomes
    /// "malow", while "rury" stays whole because stripping "y" would leave 3.
    /// </summary>
    private static string Stem(string token)
    {
        foreach (var suffix in Suffixes)
        {
            if (token.Length - suffix.Length >= 4 && token.EndsWith(suffix, StringComparison.Ordinal))
            {
                return token[..^suffix.Length];
            }
        }

        return token;
    }

    /// <summary>
    /// Dropped from token sets so generic wording cannot make two items look alike; matching is
    /// ordinal, so only this exact spelling is removed.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "roboty", "robota", "wykonanie", "wykonac", "istniejacych", "istniejac",
        "istniejace", "pomieszczen", "pomieszczenia", "powierzchni", "powierzchnie",
        "wewnetrznych", "zewnetrznych", "razem", "pozycja", "element", "oraz", "lub",
        "dla", "przy", "pod", "nad", "bez", "przez", "wraz", "calosci", "metoda",
        "tradycyjna", "recznie", "reczne", "nowych", "starych",
    };

    /// <summary>
    /// Splits on every character that is not a letter or digit and keeps distinct tokens of at
    /// least 4 characters that are not stop words. "3x25" survives as a token, while "do" and "20"
    /// do not.
    /// </summary>
    private static HashSet<string> Tokens(string folded)
    {
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        var current = new StringBuilder();
        foreach (var c in folded)
        {
            if (char.IsLetterOrDigit(c))
            {
                current.Append(c);
            }
            else
            {
                Add(tokens, current);
            }
        }

        Add(tokens, current);
        return tokens;
    }

    private static void Add(HashSet<string> tokens, StringBuilder current)
    {
        if (current.Length >= 4 && !StopWords.Contains(current.ToString()))
        {
            tokens.Add(current.ToString());
        }

        current.Clear();
    }

    /// <summary>
    /// Built only by the rule table and Fallback; RuleFill never prices the default value, because
    /// it assigns a triple on both paths.
    /// </summary>
    private readonly record struct MarketRate(decimal R, decimal M, decimal S);
}
