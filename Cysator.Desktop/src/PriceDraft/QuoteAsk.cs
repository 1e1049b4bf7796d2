using Cysator.Domain;

namespace Cysator.Desktop.PriceDraft;

/// <summary>
/// Quote request: rates, calculation mode and an optional second VAT rate
/// that applies from a given position on.
/// </summary>
public sealed record QuoteAsk(
    PrzedmiarQuoteRates Rates,
    QuoteCalcMode Mode,
    decimal? SecondVatPercent,
    int? SecondVatFromPosition);
