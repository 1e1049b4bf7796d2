/*
 * Immutable entry pairing a name and kind with a decimal value.
 */
namespace Cysator.Domain;

public sealed record TakeoffItem(string Name, string Kind, decimal Value);
