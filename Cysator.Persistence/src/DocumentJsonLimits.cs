/*
 * Sets size and count ceilings for document JSON, source files and working lines.
 */
namespace Cysator.Persistence;

public static class DocumentJsonLimits
{
    /// <summary>
    /// 32 × 1024 × 1024 = 33,554,432 bytes.
    /// </summary>
    public const int MaxJsonBytes = 32 * 1024 * 1024;
    public const int MaxSourceCysatorBytes = 64 * 1024 * 1024;
    public const int MaxWorkingLines = 50_000;
}
