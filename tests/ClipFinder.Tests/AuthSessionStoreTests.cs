/*
 * Covers the saved login through fresh ClientIdentity and AuthSessionStore instances. The tests
 * check that every field round-trips and that neither the tokens nor the user id appear as plain
 * text in session.dat. They also check that a damaged session file or device.id is set aside or
 * replaced instead of stopping the start, and that a session with an empty refresh token loads as
 * none.
 */
using System;
using System.IO;
using System.Text;
using ClipFinder.Models;
using ClipFinder.Services;
using Xunit;

namespace ClipFinder.Tests;

public sealed class AuthSessionStoreTests : TestProfile
{
    /// <summary>
    /// All three times are given as UTC so they can be compared after loading. Both tokens contain
    /// "token-secret", the text the first test searches for on disk. The parameter lets the last
    /// test save an empty refresh token.
    /// </summary>
    private static AuthSession Session(string refreshToken = "refresh-token-secret") => new()
    {
        UserPk = 7,
        UserId = "user_one",
        ProgramVersion = "1.0.0",
        LicenseType = "trial",
        UtilityInstallNo = "PC-01",
        ServerTime = new DateTime(2026, 12, 13, 0, 0, 0, DateTimeKind.Utc),
        ExpiresAt = new DateTime(2026, 12, 27, 0, 0, 0, DateTimeKind.Utc),
        AccessToken = "access-token-secret",
        RefreshToken = refreshToken,
        TokenExpiresAt = new DateTime(2026, 12, 13, 1, 0, 0, DateTimeKind.Utc)
    };

    [Fact]
    public void Saved_session_loads_back_through_new_instances_and_is_not_plain_on_disk()
    {
        var identity = new ClientIdentity();
        new AuthSessionStore(identity).Save(Session());

        var reopened = new ClientIdentity();
        var loaded = new AuthSessionStore(reopened).Load();

        Assert.NotNull(loaded);
        Assert.Equal(identity.DeviceUid, reopened.DeviceUid);
        // ProgramName is not set in Session(), so the expected "ClipFinder" comes from the
        // AuthSession default and must survive the save and the load.
        Assert.Equal((7, "user_one", "ClipFinder", "1.0.0", "trial", "PC-01"),
            (loaded.UserPk, loaded.UserId, loaded.ProgramName, loaded.ProgramVersion, loaded.LicenseType, loaded.UtilityInstallNo));
        Assert.Equal(Session().ServerTime, loaded.ServerTime);
        Assert.Equal(Session().ExpiresAt, loaded.ExpiresAt);
        Assert.Equal(Session().TokenExpiresAt, loaded.TokenExpiresAt);
        Assert.Equal(("access-token-secret", "refresh-token-secret"), (loaded.AccessToken, loaded.RefreshToken));

        // The raw file is read as UTF-8 text only to search it. The check passes when neither
        // secret nor the user id can be found in it.
        var onDisk = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(AuthFolder, "session.dat")));
        Assert.DoesNotContain("token-secret", onDisk);
        Assert.DoesNotContain("user_one", onDisk);
    }

    [Fact]
    public void Damaged_files_are_set_aside_or_replaced()
    {
        var identity = new ClientIdentity();
        var store = new AuthSessionStore(identity);
        store.Save(Session());
        var sessionPath = Path.Combine(AuthFolder, "session.dat");
        var bytes = File.ReadAllBytes(sessionPath);
        // Flipping every bit of the last byte leaves a file of the same length that no longer
        // matches what was written. Load must then return null, and the file must be gone from its
        // name and kept once under a session.dat.corrupt-* name.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(sessionPath, bytes);

        Assert.Null(store.Load());
        Assert.False(File.Exists(sessionPath));
        Assert.Single(Directory.GetFiles(AuthFolder, "session.dat.corrupt-*"));

        // A device id that no longer decrypts is replaced rather than stopping the start.
        File.WriteAllBytes(Path.Combine(AuthFolder, "device.id"), new byte[40]);
        // The device.id written just above is expected to be dropped. A new, well-formed Guid must
        // then replace the old id.
        var replaced = new ClientIdentity();
        Assert.NotEqual(identity.DeviceUid, replaced.DeviceUid);
        Assert.True(Guid.TryParse(replaced.DeviceUid, out _));
    }

    [Fact]
    public void Session_without_refresh_token_loads_as_none()
    {
        var store = new AuthSessionStore(new ClientIdentity());
        // The session is saved with an empty refresh token, yet Load must return null, the same as
        // when nothing is saved.
        store.Save(Session(refreshToken: ""));

        Assert.Null(store.Load());
    }
}
