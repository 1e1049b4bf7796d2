namespace Cysator.Persistence;

/// <summary>
/// Чистая проверка обязательного <c>sourceFileName</c> в manifest.
/// Допустимы только отображаемые имена; никакого путевого разбора.
/// Без source.cysator, FileStream и final path.
/// </summary>
public static class SourceFileNameValidation
{
    /// <summary>null — допустимо или поле отсутствует; иначе codec transparent rejection.</summary>
    public static DocumentJsonCodecResult? TryValidate(string? sourceFileName)
    {
        // Absence is valid; only a present value is checked.
        if (sourceFileName is null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(sourceFileName))
        {
            return DocumentJsonCodecResult.Failed(
                "CYSATOR_DOC_PATH_REJECTED",
                "sourceFileName must not be empty or whitespace when present.");
        }

        // Dot names are rejected separately because they contain no separator yet still mean a
        // directory.
        if (sourceFileName is "." || sourceFileName is "..")
        {
            return Rejected("sourceFileName must be a file name only (no path).");
        }

        if (sourceFileName.Contains('/') || sourceFileName.Contains('\\'))
        {
            return Rejected("sourceFileName must be a file name only (no path).");
        }

        // Catches drive-letter forms such as "C:" or "C:x" that have no slash.
        if (sourceFileName.Length >= 2
            && char.IsAsciiLetter(sourceFileName[0])
            && sourceFileName[1] == ':')
        {
            return Rejected("sourceFileName must be a file name only (no path).");
        }

        return null;
    }

    private static DocumentJsonCodecResult Rejected(string message)
    {
        return DocumentJsonCodecResult.Failed("CYSATOR_DOC_PATH_REJECTED", message);
    }
}
