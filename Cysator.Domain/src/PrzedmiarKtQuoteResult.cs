namespace Cysator.Domain;

/// <summary>Bill lines after KT pricing, in input order, with the priced and unknown counts.</summary>
public sealed record PrzedmiarKtQuoteResult(IReadOnlyList<PrzedmiarBillLine> Lines, int Priced, int Unknown);
