namespace Cysator.Persistence;

/// <summary>
/// Значения относительного описателя байтового снимка source.cysator для envelope.sourceCysator.
/// </summary>
public sealed class SourceCysatorDescriptor
{
    /// <summary>
    /// Only nulls and a negative length are rejected here; format of path and hash is left to
    /// SourceCysatorDescriptorValidation at verification time.
    /// </summary>
    public SourceCysatorDescriptor(string relativePath, string sha256, int byteLength)
    {
        RelativePath = relativePath ?? throw new ArgumentNullException(nameof(relativePath));
        Sha256 = sha256 ?? throw new ArgumentNullException(nameof(sha256));
        // Zero is allowed, so an empty snapshot can be described.
        if (byteLength < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(byteLength), byteLength, "byteLength cannot be negative.");
        }

        ByteLength = byteLength;
    }

    public string RelativePath { get; }

    public string Sha256 { get; }

    public int ByteLength { get; }
}
