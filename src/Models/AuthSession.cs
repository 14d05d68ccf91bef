using System;

namespace ClipFinder.Models;

/// <summary>
/// The signed-in user's licence and tokens as the web API hands them out. Times are kept as the
/// server sends them (UTC) and shown in local time.
/// </summary>
public sealed class AuthSession
{
    public int UserPk { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string ProgramName { get; set; } = "ClipFinder";
    public string ProgramVersion { get; set; } = string.Empty;
    public string LicenseType { get; set; } = string.Empty;
    public string UtilityInstallNo { get; set; } = string.Empty;
    public DateTime ServerTime { get; set; }
    /// <summary>
    /// Null means the licence does not expire.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTime TokenExpiresAt { get; set; }
    /// <summary>
    /// Set while the app runs on the offline grace of a saved session; never saved.
    /// </summary>
    public bool IsOffline { get; set; }

    public string ExpiryText => ExpiresAt is { } expiresAt
        ? expiresAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " 만료"
        : "만료일 없음";

    public string RemainingText
    {
        get
        {
            if (ExpiresAt is not { } expiresAt)
                return "제한 없음";

            var remaining = expiresAt.ToUniversalTime() - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
                return "만료됨";

            return remaining.Days > 0
                ? $"{remaining.Days}일 {remaining.Hours}시간 남음"
                : $"{remaining.Hours}시간 {remaining.Minutes}분 남음";
        }
    }

    public string LicenseDisplayName => LicenseType.ToLowerInvariant() switch
    {
        "trial" => "14일 무료체험",
        "full" => "정식 라이선스",
        "" => "라이선스 없음",
        _ => LicenseType
    };

    public string PeriodText => ExpiresAt is { } expiresAt
        ? expiresAt.ToLocalTime().ToString("yyyy-MM-dd") + "까지"
        : "무기한";
}
