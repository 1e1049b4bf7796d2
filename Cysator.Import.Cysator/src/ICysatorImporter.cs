using Cysator.Domain;

namespace Cysator.Import.Cysator;

/// <summary>Reads the raw bytes of an estimate file into a <see cref="SourceEstimate"/>.</summary>
public interface ICysatorImporter
{
    SourceEstimate Import(ReadOnlySpan<byte> rawContent, string? encodingName = null);
}
