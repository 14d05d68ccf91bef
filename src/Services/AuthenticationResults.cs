/*
 * Results returned by the authentication flow, each pairing an outcome with a message. The static
 * factories fix the flag combinations, so callers pick a case rather than set flags by hand.
 */
using ClipFinder.Models;

namespace ClipFinder.Services;

public sealed record RegistrationResult(bool Success, string Message)
{
    public static RegistrationResult Ok(string message) => new(true, message);
    public static RegistrationResult Fail(string message) => new(false, message);
}

public sealed record LoginResult(
    bool Success,
    string Message,
    AuthSession? Session,
    bool ShouldExit,
    bool IsUnavailable)
{
    /// <summary>
    /// Only Ok carries a session; the other factories leave Session null, and each sets at most one
    /// of ShouldExit and IsUnavailable.
    /// </summary>
    public static LoginResult Ok(AuthSession session, string message = "") => new(true, message, session, false, false);
    public static LoginResult Fail(string message) => new(false, message, null, false, false);
    public static LoginResult Fatal(string message) => new(false, message, null, true, false);
    public static LoginResult Unavailable(string message) => new(false, message, null, false, true);
}

public sealed record EntitlementResult(
    bool IsValid,
    bool IsAvailable,
    string Message,
    bool ShouldExit)
{
    public static EntitlementResult Valid(string message = "") => new(true, true, message, false);
    public static EntitlementResult Invalid(string message) => new(false, true, message, false);
    public static EntitlementResult Fatal(string message) => new(false, true, message, true);
    /// <summary>
    /// IsAvailable is false only here, meaning the check produced no verdict, and this case carries
    /// an empty message.
    /// </summary>
    public static EntitlementResult Unavailable() => new(false, false, string.Empty, false);
}
