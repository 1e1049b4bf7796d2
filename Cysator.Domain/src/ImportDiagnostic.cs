/*
 * Describes one import diagnostic: a required code and message plus optional section, key and
 * position fields locating its source.
 */
using System;

namespace Cysator.Domain;

public sealed class ImportDiagnostic
{
    public ImportDiagnostic(
        string code,
        string message,
        string? sectionName = null,
        string? keyName = null,
        int? lineNumber = null)
    {
        // Null code or message throws, while empty strings are accepted.
        Code = code ?? throw new ArgumentNullException(nameof(code));
        Message = message ?? throw new ArgumentNullException(nameof(message));
        SectionName = sectionName;
        KeyName = keyName;
        LineNumber = lineNumber;
    }

    public string Code { get; }

    public string Message { get; }

    public string? SectionName { get; }

    public string? KeyName { get; }

    public int? LineNumber { get; }
}
