/*
 * Holds the fixed error-code strings for document persistence failures. They are plain string
 * constants, so callers can compare them with ordinal equality and report them unchanged.
 */
namespace Cysator.Persistence;

public static class CysatorDocumentErrorCodes
{
    /// <summary>
    /// The shared price list codec writes this same text as a literal, so changing this value alone
    /// does not change what that codec reports.
    /// </summary>
    public const string SchemaUnsupported = "CYSATOR_DOC_SCHEMA_UNSUPPORTED";
    public const string JsonInvalid = "CYSATOR_DOC_JSON_INVALID";
    public const string GuidInvalid = "CYSATOR_DOC_GUID_INVALID";
    public const string LineIdDuplicate = "CYSATOR_DOC_LINEID_DUPLICATE";
    public const string EnumInvalid = "CYSATOR_DOC_ENUM_INVALID";
    public const string FieldInvariant = "CYSATOR_DOC_FIELD_INVARIANT";
    public const string SizeLimit = "CYSATOR_DOC_SIZE_LIMIT";
    public const string PathRejected = "CYSATOR_DOC_PATH_REJECTED";
    public const string SourceIntegrity = "CYSATOR_DOC_SOURCE_INTEGRITY";
    public const string IdMismatch = "CYSATOR_DOC_ID_MISMATCH";
    public const string SourceMissing = "CYSATOR_DOC_SOURCE_MISSING";
    public const string RecoveryFailed = "CYSATOR_DOC_RECOVERY_FAILED";
    public const string DamagedQuarantined = "CYSATOR_DOC_DAMAGED_QUARANTINED";
    public const string IoError = "CYSATOR_DOC_IO_ERROR";
    public const string Locked = "CYSATOR_DOC_LOCKED";
}
