/*
 * Turns a raw CYSATOR byte payload into a SourceEstimate. It picks an encoding name, using
 * windows-1250 when none is given, and returns early for empty payloads, ZIP signatures, unknown
 * encodings and undecodable bytes. Otherwise it decodes strictly and scans the lines into
 * bracketed sections, key=value entries, bare lines and top-level pairs, recording structural
 * oddities as ImportDiagnostic entries. Every exit goes through CreateSourceEstimate, which
 * appends inventory diagnostics and runs three interpreter instances, shared by all importer
 * objects, over the same structural observation. The code-pages encoding provider is registered
 * once per process, under a lock, before any encoding lookup.
 */
using System.Text;
using Cysator.Domain;

namespace Cysator.Import.Cysator;

public sealed class CysatorImportScaffold : ICysatorImporter
{
    /// <summary>
    /// Used when the caller passes a null, empty or whitespace encoding name.
    /// </summary>
    public const string DefaultEncodingName = "windows-1250";
    /// <summary>
    /// Compared by exact string equality against the first decoded line, so a trailing space or a
    /// different letter case counts as a missing header.
    /// </summary>
    public const string ExpectedHeader = "[KOSZTORYS ATHENASOFT]";

    /// <summary>
    /// Static and shared by every importer instance; the per-instance UnknownKeyPolicy is passed to
    /// the semantic interpreter on each call instead of being held by the interpreter.
    /// </summary>
    private static readonly CysatorPozycjaInterpreter PozycjaInterpreter = new();
    private static readonly CysatorPozycjaSemanticInterpreter PozycjaSemanticInterpreter = new();
    private static readonly CysatorReadonlyHierarchyInterpreter ReadonlyHierarchyInterpreter = new();
    /// <summary>
    /// Lock object for the one-time code-pages provider registration in EnsureCodePagesRegistered.
    /// </summary>
    private static readonly object EncodingProviderGate = new();

    public CysatorImportScaffold(CysatorUnknownKeyPolicy unknownKeyPolicy = CysatorUnknownKeyPolicy.Strict)
    {
        // Rejects integers cast to the enum that match no named member, e.g.
        // (CysatorUnknownKeyPolicy)99, so later code only sees named values.
        if (!Enum.IsDefined(unknownKeyPolicy))
        {
            throw new ArgumentOutOfRangeException(
                nameof(unknownKeyPolicy),
                unknownKeyPolicy,
                "Unknown-key policy value is not defined.");
        }

        UnknownKeyPolicy = unknownKeyPolicy;
    }

    public CysatorUnknownKeyPolicy UnknownKeyPolicy { get; }

    /// <summary>
    /// Set to true once, under EncodingProviderGate; the first read of it happens without the lock
    /// as a fast path.
    /// </summary>
    private static bool _encodingProviderRegistered;

    /// <summary>
    /// Malformed content ends in an early return rather than an exception: each exit still yields
    /// an estimate carrying the bytes, the resolved encoding name and the diagnostics gathered so
    /// far.
    /// </summary>
    public SourceEstimate Import(ReadOnlySpan<byte> rawContent, string? encodingName = null)
    {
        var resolvedEncodingName = string.IsNullOrWhiteSpace(encodingName)
            ? DefaultEncodingName
            : encodingName;

        // Copies the span into an array because the bytes are kept in the returned estimate and
        // indexed by the checks below.
        var bytes = rawContent.ToArray();
        // The not-implemented marker is placed first on every path, so it always precedes the
        // other diagnostics.
        var diagnostics = new List<ImportDiagnostic>
        {
            new(
                "CYSATOR_PARSE_NOT_IMPLEMENTED",
                "Financial/calc mapping is not implemented. Read-only stored display of ELEMENT/RMS/narzuty is active; this marker is not a POZYCJA recognition failure.")
        };

        // The label reflects only the byte count, e.g. a 512-byte payload gives
        // imported-source-512-bytes.
        var estimateLabel = $"imported-source-{bytes.Length}-bytes";

        if (bytes.Length == 0)
        {
            diagnostics.Add(new ImportDiagnostic(
                "CYSATOR_EMPTY_PAYLOAD",
                "Import received an empty byte payload."));

            return CreateSourceEstimate(
                bytes,
                resolvedEncodingName,
                estimateLabel,
                diagnostics,
                CysatorStructuralObservation.Empty);
        }

        // Payloads starting with the bytes 'P','K' are not decoded as text; their observation sets
        // IsZipSignature and has no sections.
        if (bytes.Length >= 2 && bytes[0] == (byte)'P' && bytes[1] == (byte)'K')
        {
            diagnostics.Add(new ImportDiagnostic(
                "CYSATOR_PROFILE_ZIP_SIGNATURE",
                "Payload begins with ZIP signature PK; CYSATOR text structural scan skipped."));

            var zipObservation = new CysatorStructuralObservation(
                HasHeaderMarker: false,
                IsZipSignature: true,
                LineEndingKind: CysatorLineEndingKind.Unknown,
                Sections: Array.Empty<CysatorSectionObservation>(),
                TopLevelKeyValues: null);

            return CreateSourceEstimate(
                bytes,
                resolvedEncodingName,
                estimateLabel,
                diagnostics,
                zipObservation);
        }

        // An unknown encoding name yields a diagnostic and an empty observation instead of an
        // exception.
        if (!TryResolveEncoding(resolvedEncodingName, out var encoding, out var encodingError))
        {
            diagnostics.Add(new ImportDiagnostic(
                "CYSATOR_ENCODING_UNSUPPORTED",
                encodingError!));

            return CreateSourceEstimate(
                bytes,
                resolvedEncodingName,
                estimateLabel,
                diagnostics,
                new CysatorStructuralObservation(
                    HasHeaderMarker: false,
                    IsZipSignature: false,
                    LineEndingKind: CysatorLineEndingKind.Unknown,
                    Sections: Array.Empty<CysatorSectionObservation>(),
                    TopLevelKeyValues: null));
        }

        string text;
        try
        {
            // A second encoding object with exception fallbacks is built from the resolved code
            // page, so invalid bytes throw DecoderFallbackException instead of silently becoming
            // replacement characters.
            var strictEncoding = Encoding.GetEncoding(
                encoding!.CodePage,
                EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback);
            text = strictEncoding.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            diagnostics.Add(new ImportDiagnostic(
                "CYSATOR_DECODING_FAILED",
                $"Decoding with '{resolvedEncodingName}' failed."));

            return CreateSourceEstimate(
                bytes,
                resolvedEncodingName,
                estimateLabel,
                diagnostics,
                new CysatorStructuralObservation(
                    HasHeaderMarker: false,
                    IsZipSignature: false,
                    LineEndingKind: CysatorLineEndingKind.Unknown,
                    Sections: Array.Empty<CysatorSectionObservation>(),
                    TopLevelKeyValues: null));
        }

        // Line endings are classified on the whole text before splitting, because SplitLines
        // removes the CR and LF characters.
        var detectedLineEndingKind = DetectLineEndingKind(text);
        var lines = SplitLines(text);

        var sections = new List<CysatorSectionObservation>();
        var topLevelKeyValues = new List<CysatorKeyValueObservation>();

        string? currentSection = null;
        var currentEntries = new List<CysatorKeyValueObservation>();
        var currentBareLines = new List<string>();

        // Local function over the scan state: it commits the open section with its entries and
        // bare lines, then starts fresh lists so the committed lists are not changed afterwards.
        // It does nothing before the first section header.
        void FlushSection()
        {
            if (currentSection is null)
            {
                return;
            }

            sections.Add(new CysatorSectionObservation(
                currentSection,
                currentEntries,
                currentBareLines));

            currentEntries = new List<CysatorKeyValueObservation>();
            currentBareLines = new List<string>();
            currentSection = null;
        }

        for (var index = 0; index < lines.Count; index++)
        {
            // Line numbers are 1-based and count blank lines, so diagnostics point at the physical
            // line.
            var lineNumber = index + 1;
            var rawLine = lines[index];

            // Only zero-length lines are skipped; a line of spaces falls through to the checks
            // below.
            if (rawLine.Length == 0)
            {
                continue;
            }

            if (IsSectionHeader(rawLine, out var sectionName))
            {
                if (lineNumber == 1 && rawLine == ExpectedHeader)
                {
                    continue;
                }

                // The previous section is committed before switching, so entries never carry
                // across headers; a section with no body is still recorded.
                FlushSection();
                currentSection = sectionName;
                currentEntries = new List<CysatorKeyValueObservation>();
                continue;
            }

            // Splits on the first '=' only, so 'A=B=C' gives key 'A' and value 'B=C'; neither side
            // is trimmed.
            var separatorIndex = rawLine.IndexOf('=');
            if (separatorIndex >= 0)
            {
                var keyName = rawLine[..separatorIndex];
                var value = rawLine[(separatorIndex + 1)..];
                var observation = new CysatorKeyValueObservation(keyName, value, lineNumber);

                if (currentSection is not null)
                {
                    currentEntries.Add(observation);

                    // An empty key is still stored as an entry and is also reported.
                    if (keyName.Length == 0)
                    {
                        diagnostics.Add(new ImportDiagnostic(
                            "CYSATOR_EMPTY_KEY_NAME",
                            "Key name before '=' is empty inside a section.",
                            currentSection,
                            keyName,
                            lineNumber));
                    }
                }
                else
                {
                    // Pairs before the first section header are kept in a separate list and each
                    // one is reported; an empty key is reported with a null key name.
                    topLevelKeyValues.Add(observation);
                    diagnostics.Add(new ImportDiagnostic(
                        "CYSATOR_KEY_VALUE_OUTSIDE_SECTION",
                        "key=value line appears before any content section.",
                        keyName: keyName.Length == 0 ? null : keyName,
                        lineNumber: lineNumber));
                }

                continue;
            }

            // Lines without '=' are stored as bare lines only inside a section; outside a section
            // they are reported but not kept.
            if (currentSection is not null)
            {
                currentBareLines.Add(rawLine);
                diagnostics.Add(new ImportDiagnostic(
                    "CYSATOR_LINE_WITHOUT_EQUALS",
                    "Non-empty line inside a section has no '=' separator.",
                    currentSection,
                    lineNumber: lineNumber));
            }
            else
            {
                diagnostics.Add(new ImportDiagnostic(
                    "CYSATOR_TEXT_OUTSIDE_SECTION",
                    "Non-empty line without '=' appears before any content section.",
                    lineNumber: lineNumber));
            }
        }

        // Commits the last open section, which no later header would flush.
        FlushSection();

        // Checked separately from the scan, so a file with a different first line is still parsed
        // in full but flagged.
        var hasHeaderMarker = lines.Count > 0 && lines[0] == ExpectedHeader;

        if (!hasHeaderMarker)
        {
            diagnostics.Add(new ImportDiagnostic(
                "CYSATOR_HEADER_MISSING",
                "First line is not the expected header [KOSZTORYS ATHENASOFT]."));
        }

        var observationResult = new CysatorStructuralObservation(
            hasHeaderMarker,
            IsZipSignature: false,
            detectedLineEndingKind,
            sections,
            topLevelKeyValues);

        return CreateSourceEstimate(
            bytes,
            resolvedEncodingName,
            estimateLabel,
            diagnostics,
            observationResult);
    }

    /// <summary>
    /// Shared exit for Import. The caller's diagnostics come first, then the inventory summary
    /// diagnostics. The same observation feeds the structural inventory, the POZYCJA
    /// interpretation, the semantic interpretation and the read-only hierarchy.
    /// </summary>
    private SourceEstimate CreateSourceEstimate(
        byte[] bytes,
        string encoding,
        string label,
        IReadOnlyList<ImportDiagnostic> diagnostics,
        CysatorStructuralObservation observation)
    {
        var structuralInventory = CysatorStructuralSectionInventory.Build(observation);
        var mergedDiagnostics = new List<ImportDiagnostic>(diagnostics);
        mergedDiagnostics.AddRange(structuralInventory.BuildNoSemanticSummaryDiagnostics());

        // The POZYCJA results must exist before the semantic interpreter runs, because they are
        // one of its inputs.
        var pozycjaInterpretations = PozycjaInterpreter.InterpretAll(observation);
        var semanticInterpretation = PozycjaSemanticInterpreter.Interpret(
            observation,
            pozycjaInterpretations,
            UnknownKeyPolicy);
        var readonlyHierarchy = ReadonlyHierarchyInterpreter.Interpret(observation);

        return new SourceEstimate(
            bytes,
            encoding,
            label,
            mergedDiagnostics,
            observation,
            pozycjaInterpretations,
            semanticInterpretation,
            structuralInventory,
            readonlyHierarchy);
    }

    /// <summary>
    /// On success, encoding is non-null and error is an empty string; an ArgumentException from
    /// GetEncoding becomes false plus a message.
    /// </summary>
    private static bool TryResolveEncoding(
        string encodingName,
        out Encoding? encoding,
        out string? error)
    {
        // Registration must happen before the lookup, because code pages such as windows-1250 are
        // not available on .NET Core without the code-pages provider.
        EnsureCodePagesRegistered();

        try
        {
            encoding = Encoding.GetEncoding(encodingName);
            error = string.Empty;
            return true;
        }
        catch (ArgumentException)
        {
            // ASCII is assigned only to fill the out parameter; the caller returns before using
            // it.
            encoding = Encoding.ASCII;
            error = $"Encoding '{encodingName}' is not supported.";
            return false;
        }
    }

    /// <summary>
    /// Double-checked locking: the unlocked read skips the lock after the first call, and the
    /// second check inside the lock stops a racing thread from registering twice.
    /// </summary>
    private static void EnsureCodePagesRegistered()
    {
        if (_encodingProviderRegistered)
        {
            return;
        }

        lock (EncodingProviderGate)
        {
            if (_encodingProviderRegistered)
            {
                return;
            }

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _encodingProviderRegistered = true;
        }
    }

    /// <summary>
    /// Looks only at LF characters and the character before each one, so a lone CR is not counted.
    /// E.g. 'a\r\nb\nc' has both kinds and gives Mixed; text with no LF gives Unknown.
    /// </summary>
    internal static CysatorLineEndingKind DetectLineEndingKind(string text)
    {
        var hasCrLf = false;
        var hasLfOnly = false;

        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] != '\n')
            {
                continue;
            }

            if (index > 0 && text[index - 1] == '\r')
            {
                hasCrLf = true;
            }
            else
            {
                hasLfOnly = true;
            }
        }

        if (hasCrLf && hasLfOnly)
        {
            return CysatorLineEndingKind.Mixed;
        }

        if (hasCrLf)
        {
            return CysatorLineEndingKind.CrLf;
        }

        if (hasLfOnly)
        {
            return CysatorLineEndingKind.Lf;
        }

        return CysatorLineEndingKind.Unknown;
    }

    /// <summary>
    /// Splits on LF and drops one CR directly before it, so 'a\r\nb' gives 'a' and 'b'. A trailing
    /// LF adds no empty last line, but empty text still yields one empty line, so the header check
    /// always has a first line to read.
    /// </summary>
    internal static IReadOnlyList<string> SplitLines(string text)
    {
        var result = new List<string>();
        var start = 0;

        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] != '\n')
            {
                continue;
            }

            var lineEnd = index;
            // The lineEnd > start guard keeps the CR check inside the current line, so an empty
            // line never reads a character from the previous line.
            if (lineEnd > start && text[lineEnd - 1] == '\r')
            {
                lineEnd--;
            }

            result.Add(text[start..lineEnd]);
            start = index + 1;
        }

        // Text after the last LF becomes a final line without a terminator.
        if (start < text.Length)
        {
            result.Add(text[start..]);
        }
        else if (result.Count == 0)
        {
            result.Add(string.Empty);
        }

        return result;
    }

    /// <summary>
    /// Any line that starts with '[' and ends with ']' counts, including '[]', which gives an empty
    /// name; the inner text is not trimmed.
    /// </summary>
    private static bool IsSectionHeader(string line, out string sectionName)
    {
        if (line.Length >= 2 && line[0] == '[' && line[^1] == ']')
        {
            sectionName = line[1..^1];
            return true;
        }

        sectionName = string.Empty;
        return false;
    }
}
