/*
 * Immutable pair of a quote variant's name and its Netto amount.
 */
namespace Cysator.Domain;

public sealed record QuoteVariantResult(string Name, decimal Netto);
