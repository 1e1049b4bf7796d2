/*
 * Immutable settlement row: quantity, done percent, unit net and done value.
 */
namespace Cysator.Domain;

public sealed record SettlementLine(
    string Name,
    decimal Quantity,
    decimal DonePercent,
    decimal UnitNet,
    decimal DoneValue);
