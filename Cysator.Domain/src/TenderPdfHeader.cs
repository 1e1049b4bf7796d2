namespace Cysator.Domain;

/// <summary>Header row of a PDF table: its recognised columns, left to right as found.</summary>
public sealed record TenderPdfHeader(IReadOnlyList<TenderPdfColumn> Columns)
{
    public bool HasPrice => Has(TenderPdfColumnRole.Price);

    public bool HasQuantity => Has(TenderPdfColumnRole.Quantity);

    public bool HasBasis => Has(TenderPdfColumnRole.Basis);

    public bool HasWorksDescription => Has(TenderPdfColumnRole.Description);

    private bool Has(TenderPdfColumnRole role) => Columns.Any(c => c.Role == role);
}
