namespace Cysator.Domain;

/// <summary>
/// Outcome of <see cref="WorkingEstimate.TryCreateFromSemantic"/>.
/// Success yields a non-null <see cref="Working"/>; stable failure code means
/// no Working was constructed (for example ImportFailed semantic envelope).
/// Engine-only creation path; no app display policy.
/// </summary>
public sealed class WorkingEstimateCreateResult
{
    /// <summary>
    /// Stable code that callers may match on, so its text must not change.
    /// </summary>
    public const string SemanticImportFailedCode = "CYSATOR_WORKING_CREATE_SEMANTIC_IMPORT_FAILED";

    private WorkingEstimateCreateResult(
        WorkingEstimate? working,
        string? failureCode,
        string? failureReason)
    {
        Working = working;
        FailureCode = failureCode;
        FailureReason = failureReason;
    }

    /// <summary>
    /// Success is defined by Working being non-null, so the Success factory rejects null.
    /// </summary>
    public bool Succeeded => Working is not null;

    /// <summary>Non-null only when <see cref="Succeeded"/> is true.</summary>
    public WorkingEstimate? Working { get; }

    public string? FailureCode { get; }

    public string? FailureReason { get; }

    public static WorkingEstimateCreateResult Success(WorkingEstimate working)
    {
        ArgumentNullException.ThrowIfNull(working);
        return new WorkingEstimateCreateResult(working, null, null);
    }

    public static WorkingEstimateCreateResult Failed(string failureCode, string failureReason)
    {
        // A failure always carries both a code and a reason.
        ArgumentException.ThrowIfNullOrWhiteSpace(failureCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(failureReason);
        return new WorkingEstimateCreateResult(null, failureCode, failureReason);
    }
}
