/*
 * Carries the outcome of raw-field edits on a working line: a success flag and, on failure, a
 * stable code and a reason. Callers build results through Updated or Failed.
 */
namespace Cysator.Domain;

/// <summary>
/// Outcome of <see cref="WorkingEstimate.TryUpdateLineRawField"/>.
/// Stable codes: <c>CYSATOR_WORKING_RAW_NO_WORKING</c>, <c>CYSATOR_WORKING_RAW_LINE_NOT_FOUND</c>,
/// <c>CYSATOR_WORKING_RAW_INVALID_VALUE</c>.
/// Convenience for raw-field edits; not a substitute for write-back validation.
/// </summary>
public readonly struct WorkingLineRawFieldUpdateResult
{
    public const string NoWorkingCode = "CYSATOR_WORKING_RAW_NO_WORKING";
    public const string LineNotFoundCode = "CYSATOR_WORKING_RAW_LINE_NOT_FOUND";
    public const string InvalidValueCode = "CYSATOR_WORKING_RAW_INVALID_VALUE";

    /// <summary>
    /// The constructor is private, so callers build results only through Updated or Failed. A
    /// default struct value still reads as failed, with a null code and reason.
    /// </summary>
    private WorkingLineRawFieldUpdateResult(bool succeeded, string? failureCode, string? failureReason)
    {
        Succeeded = succeeded;
        FailureCode = failureCode;
        FailureReason = failureReason;
    }

    public bool Succeeded { get; }

    public string? FailureCode { get; }

    public string? FailureReason { get; }

    public static WorkingLineRawFieldUpdateResult Updated()
        => new(succeeded: true, failureCode: null, failureReason: null);

    public static WorkingLineRawFieldUpdateResult Failed(string code, string reason)
        => new(succeeded: false, failureCode: code, failureReason: reason);
}
