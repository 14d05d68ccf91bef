using System;
using System.IO;
using System.Threading.Tasks;
using ClipFinder.Models;
using ClipFinder.Services;
using Xunit;

namespace ClipFinder.Tests;

/// <summary>
/// Runs while the web API's stand-in (stubs/ApiServer) is up; tests/run.sh starts it. As a licence
/// server's stand-in it never grants a licence, so what lies behind the check starts from a session
/// saved by the program's own AuthSessionStore.
/// </summary>
[Trait("ApiServer", "running")]
public sealed class AuthenticationServiceTests : TestProfile
{
    /// <summary>
    /// ServerTime lies an hour back, so HasExpired compares the expiry with the local clock. A
    /// negative expiresIn gives an already expired licence. The same object is returned so it can
    /// be passed straight to ValidateEntitlementAsync.
    /// </summary>
    private static AuthSession SavedSession(TimeSpan expiresIn)
    {
        var session = new AuthSession
        {
            UserId = "saved_user",
            LicenseType = "trial",
            ServerTime = DateTime.UtcNow.AddHours(-1),
            ExpiresAt = DateTime.UtcNow + expiresIn,
            AccessToken = "access",
            RefreshToken = "refresh"
        };
        new AuthSessionStore(new ClientIdentity()).Save(session);
        return session;
    }

    /// <summary>
    /// Reads through new instances, so null means no loadable session is left on disk.
    /// </summary>
    private static AuthSession? Saved() => new AuthSessionStore(new ClientIdentity()).Load();

    [Fact]
    public async Task Registering_a_taken_id_is_refused()
    {
        using var service = new AuthenticationService();
        var userId = "user_" + Guid.NewGuid().ToString("N")[..8];

        // The first registration gets a 2xx answer. The second gets a 409, a 4xx answer, which
        // PostAsync turns into a reply with Accepted false and the server's message.
        Assert.True((await service.RegisterAsync(userId, "password1!", "홍길동", "user@example.com")).Success);
        var again = await service.RegisterAsync(userId, "password2!", "홍길동", "user@example.com");

        Assert.False(again.Success);
        Assert.NotEmpty(again.Message);
    }

    [Fact]
    public async Task Login_fails_on_an_empty_field_or_a_wrong_password_and_the_licence_is_refused()
    {
        using var service = new AuthenticationService();
        var userId = "user_" + Guid.NewGuid().ToString("N")[..8];
        await service.RegisterAsync(userId, "password1!", "홍길동", "user@example.com");

        // Blank after trimming, so LoginAsync fails before sending anything.
        var empty = await service.LoginAsync("  ", "password1!");
        var wrong = await service.LoginAsync(userId, "password2!");
        var right = await service.LoginAsync(" " + userId + " ", "password1!");

        foreach (var result in new[] { empty, wrong, right })
        {
            Assert.False(result.Success || result.IsUnavailable || result.ShouldExit);
            Assert.Null(result.Session);
            Assert.NotEmpty(result.Message);
        }
        Assert.NotEqual(wrong.Message, right.Message);
        Assert.NotEqual(empty.Message, wrong.Message);
        Assert.Null(Saved());
    }

    [Fact]
    public async Task Restore_opens_the_login_dialog_with_nothing_saved_and_clears_a_refused_session()
    {
        using var service = new AuthenticationService();
        // Nothing is saved yet, so the result is a failure with an empty message, the case that
        // leads to the login dialog.
        var nothing = await service.TryRestoreSessionAsync();
        Assert.False(nothing.Success || nothing.ShouldExit || nothing.IsUnavailable);
        Assert.Empty(nothing.Message);

        SavedSession(TimeSpan.FromDays(7));
        var refused = await service.TryRestoreSessionAsync();

        Assert.False(refused.Success || refused.IsUnavailable);
        Assert.NotEmpty(refused.Message);
        Assert.Null(Saved());
    }

    [Fact]
    public async Task The_licence_check_is_refused()
    {
        using var service = new AuthenticationService();
        var result = await service.ValidateEntitlementAsync(SavedSession(TimeSpan.FromDays(7)));

        // A 403 is an answer, so the check is available but invalid.
        Assert.True(result.IsAvailable);
        Assert.False(result.IsValid);
        Assert.NotEmpty(result.Message);
    }

    [Fact]
    public async Task Uninstall_cleanup_leaves_no_auth_folder()
    {
        SavedSession(TimeSpan.FromDays(7));
        using var service = new AuthenticationService();

        // The Auth folder is deleted whatever uninstall.php answers.
        await service.CleanupForUninstallAsync();

        Assert.False(Directory.Exists(AuthFolder));
    }

    /// <summary>
    /// Runs after tests/run.sh has stopped the stand-in, so nothing answers at the API's address.
    /// </summary>
    [Trait("ApiServer", "stopped")]
    public sealed class WithTheServerStopped : TestProfile
    {
        [Fact]
        public async Task Login_is_unavailable()
        {
            using var service = new AuthenticationService();
            // Nothing listens, so the request throws, PostAsync returns null, and login reports
            // unavailable.
            var result = await service.LoginAsync("user_one", "password1!");

            Assert.True(result.IsUnavailable);
            Assert.False(result.Success || result.ShouldExit);
        }

        [Fact]
        public async Task Restore_runs_offline_on_an_unexpired_session_and_refuses_an_expired_one()
        {
            using var service = new AuthenticationService();
            // The service is created before the session is saved. TryRestoreSessionAsync loads
            // from the store at call time, so it still finds the session.
            SavedSession(TimeSpan.FromDays(7));
            var offline = await service.TryRestoreSessionAsync();

            Assert.True(offline.Success);
            Assert.True(offline.Session!.IsOffline);
            Assert.NotEmpty(offline.Message);

            // Expiry one minute ago with no server to ask makes HasExpired true, so the restore is
            // unavailable, not offline.
            SavedSession(TimeSpan.FromMinutes(-1));
            var expired = await service.TryRestoreSessionAsync();

            Assert.False(expired.Success);
            Assert.True(expired.IsUnavailable);
        }

        [Fact]
        public async Task The_licence_check_is_unavailable()
        {
            using var service = new AuthenticationService();
            // A null reply gives EntitlementResult.Unavailable, which is neither available nor
            // valid.
            var result = await service.ValidateEntitlementAsync(SavedSession(TimeSpan.FromDays(7)));

            Assert.False(result.IsAvailable || result.IsValid);
        }
    }
}
