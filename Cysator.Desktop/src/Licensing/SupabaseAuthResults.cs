using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Cysator.Domain;

namespace Cysator.Desktop.Licensing;

/// <summary>What Supabase Auth hands back after sign-in, sign-up or refresh. The e-mail goes into the local licence cache.</summary>
public sealed class AuthSession(string email, string accessToken, string? refreshToken, DateTimeOffset? expiresAt)
{
    public string Email { get; } = email;
    public string AccessToken { get; } = accessToken;
    public string? RefreshToken { get; } = refreshToken;
    public DateTimeOffset? ExpiresAt { get; } = expiresAt;
}

/// <summary>Result of a sign-in / sign-up / sign-out call. On failure, <see cref="FailureReason"/> is ready to show to the user;
/// <see cref="ErrorCode"/> and <see cref="StatusCode"/> carry the server's raw error code and HTTP status.</summary>
public sealed class AuthResult
{
    private AuthResult(AuthSession? session, string? failureReason, string? errorCode, int? statusCode)
    {
        Session = session;
        FailureReason = failureReason;
        ErrorCode = errorCode;
        StatusCode = statusCode;
    }
    /// <summary>
    /// Success depends only on a session being present, so callers must still check that its access
    /// token is not blank, as a sign-up awaiting confirmation may return none.
    /// </summary>
    public bool Succeeded => Session is not null;
    public AuthSession? Session { get; }
    public string? FailureReason { get; }
    public string? ErrorCode { get; }
    public int? StatusCode { get; }
    /// <summary>
    /// On success the error code and status are always null.
    /// </summary>
    public static AuthResult Ok(AuthSession session) => new(session, null, null, null);
    public static AuthResult Failed(string reason, string? errorCode = null, int? statusCode = null) => new(null, reason, errorCode, statusCode);
}
