namespace Cysator.Domain;

/// <summary>
/// Raw-grid snapshot for one cell on a working line. <see cref="SourceRaw"/>
/// is the import baseline; <see cref="CurrentRaw"/> is the mutable edit value.
/// Presence semantics: <see cref="WorkingFieldPresence.Missing"/> accepts any
/// CurrentRaw, including null; <see cref="WorkingFieldPresence.Empty"/>
/// and <see cref="WorkingFieldPresence.Value"/> require non-null CurrentRaw
/// (empty string allowed to clear an existing value) and raise
/// <see cref="ArgumentNullException"/> otherwise.
/// </summary>
public sealed class WorkingRawField
{
    private string? _currentRaw;

    private WorkingRawField(
        WorkingFieldPresence presence,
        string? sourceRaw,
        int? sourceEntryIndex,
        int? sourceLineNumber,
        string? currentRaw)
    {
        Presence = presence;
        SourceRaw = sourceRaw;
        SourceEntryIndex = sourceEntryIndex;
        SourceLineNumber = sourceLineNumber;

        // The constructor enforces the same null rule as the setter, so no instance can start in
        // an invalid state.
        if (Presence is not WorkingFieldPresence.Missing && currentRaw is null)
        {
            throw new ArgumentNullException(
                nameof(currentRaw),
                "CurrentRaw cannot be null when source presence is Empty or Value; use empty string to clear.");
        }

        _currentRaw = currentRaw;
    }

    public WorkingFieldPresence Presence { get; }

    public string? SourceRaw { get; }

    public int? SourceEntryIndex { get; }

    public int? SourceLineNumber { get; }

    /// <summary>
    /// Mutable edit value. Empty/Value source fields reject null; use
    /// string.Empty to clear. Stored text is not validated at the
    /// <see cref="WorkingRawField"/> boundary.
    /// </summary>
    public string? CurrentRaw
    {
        get => _currentRaw;
        // Only code in the same assembly can edit; outside callers go through WorkingEstimate.
        internal set
        {
            if (Presence is not WorkingFieldPresence.Missing && value is null)
            {
                throw new ArgumentNullException(
                    nameof(value),
                    "CurrentRaw cannot be null when source presence is Empty or Value; use empty string to clear.");
            }

            _currentRaw = value;
        }
    }

    /// <summary>
    /// A Missing field is dirty once given any text, even empty; other fields compare with
    /// SourceRaw ordinally, so a case change counts.
    /// </summary>
    public bool IsDirty => Presence switch
    {
        WorkingFieldPresence.Missing => _currentRaw is not null,
        _ => !string.Equals(_currentRaw, SourceRaw, StringComparison.Ordinal),
    };

    public static WorkingRawField Missing()
    {
        return new WorkingRawField(
            WorkingFieldPresence.Missing,
            null,
            null,
            null,
            null);
    }

    public static WorkingRawField FromMapped(CysatorSemanticMappedField mapped)
    {
        // A null mapped field becomes Missing rather than an error.
        if (mapped is null)
        {
            return Missing();
        }

        if (mapped.IsEmpty)
        {
            // An empty source cell starts with an empty CurrentRaw, so it is not dirty.
            return new WorkingRawField(
                WorkingFieldPresence.Empty,
                string.Empty,
                mapped.EntryIndex,
                mapped.LineNumber,
                string.Empty);
        }

        return new WorkingRawField(
            WorkingFieldPresence.Value,
            mapped.RawValue,
            mapped.EntryIndex,
            mapped.LineNumber,
            mapped.RawValue);
    }

    /// <summary>
    /// Restores persisted presence/provenance/edit. Presence and source values
    /// that do not fit together throw. Null <see cref="CurrentRaw"/> is allowed
    /// only for Missing, which also requires all source values to be null.
    /// </summary>
    public static WorkingRawField Rehydrate(
        WorkingFieldPresence presence,
        string? sourceRaw,
        int? sourceEntryIndex,
        int? sourceLineNumber,
        string? currentRaw)
    {
        if (presence is not (WorkingFieldPresence.Missing or WorkingFieldPresence.Empty
            or WorkingFieldPresence.Value))
        {
            throw new ArgumentOutOfRangeException(
                nameof(presence),
                presence,
                "Unknown WorkingFieldPresence.");
        }

        // Provenance ranges are checked before presence: entry index zero-based, line number
        // one-based.
        if (sourceEntryIndex is { } idx && idx < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourceEntryIndex),
                sourceEntryIndex,
                "SourceEntryIndex cannot be negative.");
        }

        if (sourceLineNumber is { } lineNo && lineNo < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourceLineNumber),
                sourceLineNumber,
                "SourceLineNumber must be null (unknown) or a positive 1-based line number.");
        }

        switch (presence)
        {
            case WorkingFieldPresence.Missing:
                if (sourceRaw is not null)
                {
                    throw new ArgumentException(
                        "Missing presence requires SourceRaw to be null.",
                        nameof(sourceRaw));
                }

                if (sourceEntryIndex is not null || sourceLineNumber is not null)
                {
                    throw new ArgumentException(
                        "Missing presence requires SourceEntryIndex and SourceLineNumber to be null.");
                }

                break;

            case WorkingFieldPresence.Empty:
                // Empty presence needs exactly an empty SourceRaw; whitespace is not accepted.
                if (sourceRaw is null || sourceRaw.Length != 0)
                {
                    throw new ArgumentException(
                        "Empty presence requires SourceRaw to be an empty string.",
                        nameof(sourceRaw));
                }

                break;

            case WorkingFieldPresence.Value:
                if (string.IsNullOrEmpty(sourceRaw))
                {
                    throw new ArgumentException(
                        "Value presence requires a non-empty SourceRaw.",
                        nameof(sourceRaw));
                }

                break;
        }

        // CurrentRaw is not compared with SourceRaw, so a restored edit keeps its dirty state; the
        // constructor still rejects null for Empty and Value.
        return new WorkingRawField(
            presence,
            sourceRaw,
            sourceEntryIndex,
            sourceLineNumber,
            currentRaw);
    }
}
