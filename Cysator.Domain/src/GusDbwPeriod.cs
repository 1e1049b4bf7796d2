namespace Cysator.Domain;

/// <summary>
/// Represents one DBW periods-dictionary row with a required, trimmed symbol. IsCalendarQuarter
/// holds only when the frequency is "Kwartał" and the type is "dane kwartalne", both compared
/// case-insensitively, and the symbol is exactly Q1, Q2, Q3 or Q4.
/// </summary>
public sealed class GusDbwPeriod
{
    public GusDbwPeriod(int id, string symbol, string? description, string? frequencyName, string? typeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(symbol);
        Id = id;
        Symbol = symbol.Trim();
        Description = description;
        FrequencyName = frequencyName;
        TypeName = typeName;
    }

    public int Id { get; }

    public string Symbol { get; }

    public string? Description { get; }

    public string? FrequencyName { get; }

    public string? TypeName { get; }

    public bool IsCalendarQuarter
        => string.Equals(FrequencyName, "Kwartał", StringComparison.OrdinalIgnoreCase)
           && string.Equals(TypeName, "dane kwartalne", StringComparison.OrdinalIgnoreCase)
           && Symbol is "Q1" or "Q2" or "Q3" or "Q4";
}
