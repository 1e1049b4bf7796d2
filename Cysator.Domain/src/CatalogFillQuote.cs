/*
 * Immutable record holding one section item's catalog quote, with optional file and catalog net
 * prices.
 */
namespace Cysator.Domain;

public sealed record CatalogFillQuote(
    int SectionIndex,
    string Type,
    string Name,
    string Unit,
    string SourceRaw,
    decimal? FilePrice,
    decimal? CatalogNetPrice);
