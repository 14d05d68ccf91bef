/*
 * Checks the display texts of AuthSession for a trial that expires and for a full licence with no
 * expiry.
 */
using System;
using ClipFinder.Models;
using Xunit;

namespace ClipFinder.Tests;

public sealed class AuthSessionTests
{
    [Fact]
    public void Texts_for_a_trial_with_expiry_and_for_a_licence_without_one()
    {
        // The extra minute keeps the remaining time above 3 days 5 hours while the test runs, so
        // Days is 3 and Hours is 5.
        var expiresAt = DateTime.UtcNow.AddDays(3).AddHours(5).AddMinutes(1);
        var trial = new AuthSession { LicenseType = "trial", ExpiresAt = expiresAt };

        Assert.Equal("14일 무료체험", trial.LicenseDisplayName);
        Assert.Equal(expiresAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " 만료", trial.ExpiryText);
        Assert.Equal("3일 5시간 남음", trial.RemainingText);
        Assert.Equal(expiresAt.ToLocalTime().ToString("yyyy-MM-dd") + "까지", trial.PeriodText);
        // Expiry one minute ago gives a remaining time below zero, which RemainingText shows as
        // expired.
        Assert.Equal("만료됨", new AuthSession { ExpiresAt = DateTime.UtcNow.AddMinutes(-1) }.RemainingText);

        var full = new AuthSession { LicenseType = "full" };
        Assert.Equal(("정식 라이선스", "만료일 없음", "제한 없음", "무기한"),
            (full.LicenseDisplayName, full.ExpiryText, full.RemainingText, full.PeriodText));
    }
}
