/*
 * Prices one bill of quantities and writes it as an estimate file. Lines are priced first from the
 * embedded KT norm cards, or from the learned library alone when those cards are missing. Then the
 * AI is asked about lines with only a market-rule price or no price, limited by the shared budget.
 * New prices are remembered, and the calculation mode is applied. Net and gross totals follow,
 * split between two VAT rates when a second rate is set, and the result is serialised as
 * windows-1250 text.
 */
using System.Globalization;
using System.Text;
using Cysator.Calculation;
using Cysator.Domain;
using Cysator.Import.Cysator;

namespace Cysator.Desktop.Tender;

public static partial class PrzedmiarBatchQuote
{
    /// <summary>Karty norm KT; bez zasobów biblioteki wycena idzie samą pamięcią i AI.</summary>
    private static readonly Lazy<KtQuoteBook?> Book = new(() =>
    {
        // The failure is caught once and cached by Lazy as null, so later quotes skip the norm
        // cards without retrying the load.
        try { return KtQuoteBook.Embedded(); }
        catch (InvalidOperationException) { return null; }
    });

    /// <summary>
    /// Jeden przedmiar: karty KT (norma → cena właściciela → pamięć → reguła rynkowa), potem AI dla
    /// pozycji wycenionych tylko regułą lub wcale — najwyżej tyle, ile zostało we wspólnym budżecie,
    /// największe ilości najpierw. Nowe ceny trafiają do pamięci, a wynik do pliku kosztorysu.
    /// </summary>
    private static async Task<FileOutcome> QuoteLinesAsync(string name,
        IReadOnlyList<PrzedmiarBillLine> rows, LearnedQuoteLibrary library,
        Func<string, string, CancellationToken, Task<decimal?>>? askAi, Budget budget,
        CancellationToken cancellationToken, decimal? vatPercent, decimal? kpPercent,
        decimal? zPercent, decimal? kzPercent,
        Func<string, string, CancellationToken, Task<PrzedmiarAiHit>>? askHit,
        QuoteCalcMode mode, int? secondVatFromPosition, decimal? secondVatPercent)
    {
        // An empty bill returns an outcome with all counts zero, no totals and no file, only the
        // explanatory message.
        if (rows.Count == 0)
            return new FileOutcome(name, 0, 0, 0, 0, 0, 0, 0, null, null, null,
                "Nie znalazłem pozycji. PDF musi mieć tekstowe kolumny Opis, j.m. i Ilość albo tabelę z kolumną Razem.");

        var defaults = PrzedmiarQuoteRates.WmWroclaw2026;
        // Kp, Z and Kz fall back to the defaults when not given, but VAT does not: a null
        // vatPercent leaves no VAT, so there is no gross total and no VAT overhead in the file.
        var rates = defaults with
        {
            KpPercent = kpPercent ?? defaults.KpPercent,
            ZPercent = zPercent ?? defaults.ZPercent,
            KzPercent = kzPercent ?? defaults.KzPercent,
            VatPercent = vatPercent,
        };

        var book = Book.Value;
        // Without the norm cards, a line either takes the remembered price for its name and unit
        // or stays as read.
        var lines = book is not null
            ? PrzedmiarKtQuote.Apply(rows, book, rates, library).Lines.ToList()
            : rows.Select(l => library.TryPrice(PrzedmiarKtQuote.MemoryQuery(l.Name), l.Unit, out var p) ? Remembered(l, p) : l).ToList();

        // AI is asked only for lines that have no price or only a market-rule guess.
        int aiAsked = 0, aiPriced = 0, refused = 0;
        var byAi = new HashSet<int>();
        if (askHit is not null || askAi is not null)
        {
            // Pairs each open line with its index in the full list, because Pick's LineIndex
            // points into the open sublist and has to be mapped back.
            var open = lines.Select((line, index) => (line, index))
                .Where(p => p.line.MarketRule || PrzedmiarQuotePricing.TryUnitNet(p.line, rates) is null)
                .ToList();
            foreach (var pick in PrzedmiarAiSearch.Pick(open.Select(p => p.line).ToList()))
            {
                var index = open[pick.LineIndex].index;
                // A pick refused by the budget is counted and the loop continues, so every
                // remaining pick adds to refused and none is asked.
                if (!budget.TryTake())
                {
                    refused++;
                    continue;
                }

                aiAsked++;
                var line = lines[index];
                // When both callbacks are given, askHit is used, because it also supplies R/M/S
                // components; a result with zero or negative price leaves the line unchanged.
                if (askHit is not null)
                {
                    var hit = await askHit(pick.Name, line.Unit, cancellationToken).ConfigureAwait(false);
                    if (hit is { UnitNet: > 0m })
                        lines[index] = line with { UnitPriceNet = hit.UnitNet, Components = hit.Components, BasisCode = null, MarketRule = false, FromLibrary = false };
                }
                else if (await askAi!(pick.Name, line.Unit, cancellationToken).ConfigureAwait(false) is > 0m and var price)
                {
                    lines[index] = line with { UnitPriceNet = price, Components = null, BasisCode = null, MarketRule = false, FromLibrary = false };
                }

                // Each successful answer replaces the line with a new record, so a changed
                // reference means the AI priced this line.
                if (!ReferenceEquals(lines[index], line))
                {
                    aiPriced++;
                    byAi.Add(index);
                }
            }
        }

        var newRules = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Labels where the price came from, with AI first, then market rule, then norm
            // components; a line with none of these is not remembered.
            var source = byAi.Contains(i) ? "ai" : line.MarketRule ? "regula" : line.Components is { Count: > 0 } ? "norma" : null;
            // Lines that already came from the library are not stored again; newRules counts only
            // the entries that Remember reports as new.
            if (!line.FromLibrary && source is not null && PrzedmiarQuotePricing.TryUnitNet(line, rates) is { } unitNet
                && library.Remember(line.Name, line.Unit, unitNet, source))
                newRules++;
        }

        // Mode is applied after remembering, so the library keeps prices from before the mode was
        // applied.
        lines = QuoteWorkshop.ApplyMode(lines, mode, rates).ToList();
        var values = lines.Select(l => PrzedmiarQuotePricing.TryUnitNet(l, rates)).ToList();
        var priced = values.Count(v => v is > 0m);
        decimal? netto = null, brutto = null;
        if (priced > 0)
        {
            decimal first = 0m, second = 0m;
            for (var i = 0; i < lines.Count; i++)
            {
                // Each line is rounded to grosze before summing, e.g. a unit price of 10.005 times
                // 3 gives 30.015, rounded to 30.02. An unpriced line adds 0.
                var value = decimal.Round((values[i] ?? 0m) * lines[i].Quantity, 2, MidpointRounding.AwayFromZero);
                // secondVatFromPosition is 1-based: with 5, lines at index 4 onward go to the
                // second rate. This only applies when a second rate is given.
                if (secondVatFromPosition is { } from && secondVatPercent is not null && i + 1 >= from) second += value;
                else first += value;
            }

            netto = first + second;
            // Gross is computed only with a VAT rate; the second part is usually zero when no
            // second rate is set.
            if (vatPercent is { } vat)
                brutto = QuoteWorkshop.Gross([(first, vat), (second, secondVatPercent ?? vat)]);
        }

        var note = $"{priced}/{lines.Count} pozycji wycenionych, z pamięci {lines.Count(l => l.FromLibrary)}, AI {aiPriced}/{aiAsked}"
            + (refused > 0 ? $", {refused} poza limitem AI" : string.Empty)
            + (book is null ? "; bez kart norm KT (brak zasobów biblioteki)" : string.Empty) + ".";
        return new FileOutcome(name, lines.Count, priced, lines.Count(l => l.FromLibrary), newRules, aiAsked, aiPriced,
            refused, netto, brutto, WriteEstimate(Path.GetFileNameWithoutExtension(name), lines, values, rates), note);
    }

    /// <summary>
    /// The quote as an estimate file in the program's own text format (windows-1250): one element with a
    /// position per bill line (quantity, unit, unit price, basis, its measurement and its R/M/S inputs),
    /// then the shared resource dictionary and the Kp, Z and VAT overheads.
    /// </summary>
    private static byte[] WriteEstimate(string title, IReadOnlyList<PrzedmiarBillLine> lines, IReadOnlyList<decimal?> unitNets, PrzedmiarQuoteRates rates)
    {
        // Numbers are written with the Polish decimal comma, e.g. 1234.5 as "1234,50" with format
        // "0.00".
        var pl = CultureInfo.GetCultureInfo("pl-PL");
        // Removes any group separator, including the non-breaking space the pl-PL culture uses, so
        // no number contains spaces.
        string Number(decimal value, string format) => value.ToString(format, pl).Replace('\u00A0', ' ').Replace(" ", string.Empty, StringComparison.Ordinal);
        // Each value sits on a single key=value line, so line breaks inside names would break the
        // format.
        string OneLine(string text) => text.Replace('\r', ' ').Replace('\n', ' ').Trim();

        var resources = new List<(string Type, string Name, string Unit, decimal Price)>();
        var text = new StringBuilder();
        text.Append(CysatorImportScaffold.ExpectedHeader).Append("\r\n");
        // The wn line gives Kp and Z, plus VAT when present, separated by tabs.
        text.Append("wn=").Append(Number(rates.KpPercent, "0.##")).Append('\t').Append(Number(rates.ZPercent, "0.##"));
        if (rates.VatPercent is { } vat) text.Append('\t').Append(Number(vat, "0.##"));
        text.Append("\r\n[ELEMENT 1]\r\nid=1\r\nna=").Append(OneLine(title.Length == 0 ? "Wycena" : title)).Append("\r\n");
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            text.Append("[POZYCJA]\r\nid=").Append(i + 1).Append("\r\nna=").Append(OneLine(line.Name))
                .Append("\r\nob=").Append(Number(line.Quantity, "0.####")).Append("\r\njm=").Append(OneLine(line.Unit)).Append("\r\n");
            // The cj price appears only for priced lines, and pd only when a basis code exists.
            if (unitNets[i] is { } unitNet) text.Append("cj=").Append(Number(unitNet, "0.00")).Append("\r\n");
            if (!string.IsNullOrWhiteSpace(line.BasisCode)) text.Append("pd=").Append(OneLine(line.BasisCode)).Append("\r\n");
            // The measurement shows the quantity formula when there is one, otherwise the quantity
            // itself; ww always carries the numeric quantity.
            text.Append("[PRZEDMIAR]\r\nwo=").Append(OneLine(line.QuantityFormula ?? Number(line.Quantity, "0.####")))
                .Append("\r\nww=").Append(Number(line.Quantity, "0.####")).Append("\r\n");
            foreach (var component in line.Components ?? [])
            {
                // Kz is a markup on materials that the overheads do not carry, so it goes into the price.
                var price = component.Type == "M" ? component.PriceNet * (1m + rates.KzPercent / 100m) : component.PriceNet;
                // Resources are identified by type, name, unit and rounded price, so the same
                // material at two prices becomes two dictionary entries. Example: a material at
                // 100.00 with Kz 5% becomes 105.00.
                var resource = (component.Type, OneLine(component.Name), OneLine(component.Unit), decimal.Round(price, 2, MidpointRounding.AwayFromZero));
                // IndexOf returns -1 for a new resource, which makes number 0; an existing one
                // reuses its 1-based number.
                var number = resources.IndexOf(resource) + 1;
                if (number == 0)
                {
                    resources.Add(resource);
                    number = resources.Count;
                }

                text.Append("[RMS ").Append(number).Append("]\r\nnz=").Append(Number(component.Norm, "0.######")).Append("\r\n");
            }
        }

        // Resource numbers in the dictionary match the numbers used in the RMS sections above.
        for (var i = 0; i < resources.Count; i++)
        {
            var (type, name, unit, price) = resources[i];
            text.Append("[RMS ZEST ").Append(i + 1).Append("]\r\nty=").Append(type).Append("\r\nna=").Append(name)
                .Append("\r\nid=").Append(i + 1).Append("\r\njm=").Append(unit).Append("\r\nce=").Append(Number(price, "0.00")).Append("\r\n");
        }

        text.Append("[NARZUTY 1]\r\nna=Koszty pośrednie\tKp\r\nwa=").Append(Number(rates.KpPercent, "0.##")).Append("\r\nnr=1\r\nns=1\r\n");
        text.Append("[NARZUTY 2]\r\nna=Zysk\tZ\r\nwa=").Append(Number(rates.ZPercent, "0.##")).Append("\r\nnr=1\r\nns=1\r\nop=1\r\n");
        if (rates.VatPercent is { } rate) text.Append("[NARZUTY 3]\r\nna=VAT\tV\r\nwa=").Append(Number(rate, "0.##")).Append("\r\n");
        // The code-pages provider is registered so the format's named encoding can be found.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(CysatorImportScaffold.DefaultEncodingName).GetBytes(text.ToString());
    }
}
