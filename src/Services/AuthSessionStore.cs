/*
 * Persists one login session per client directory. Save copies an AuthSession into the private
 * PersistedSession shape, serializes it to UTF-8 JSON, encrypts it with the identity's cipher and
 * writes it atomically to session.dat under the identity's root path. Load runs the same steps in
 * reverse and returns null when the file is absent, when reading, decrypting or parsing throws, or
 * when the refresh token is blank. A file that throws is renamed aside so it is not read again.
 * Clear deletes the file.
 */
using System;
using System.IO;
using System.Text.Json;
using ClipFinder.Models;

namespace ClipFinder.Services;

internal sealed class AuthSessionStore
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, and Save and Load share this
    /// one instance so both sides use the same layout.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ClientIdentity _identity;
    private readonly string _sessionPath;

    public AuthSessionStore(ClientIdentity identity)
    {
        _identity = identity;
        _sessionPath = Path.Combine(identity.RootPath, "session.dat");
    }

    public void Save(AuthSession session)
    {
        var payload = new PersistedSession
        {
            UserPk = session.UserPk,
            UserId = session.UserId,
            ProgramName = session.ProgramName,
            ProgramVersion = session.ProgramVersion,
            LicenseType = session.LicenseType,
            UtilityInstallNo = session.UtilityInstallNo,
            ServerTime = session.ServerTime,
            ExpiresAt = session.ExpiresAt,
            AccessToken = session.AccessToken,
            RefreshToken = session.RefreshToken,
            TokenExpiresAt = session.TokenExpiresAt
        };
        var plain = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        var encrypted = _identity.Cipher.Encrypt(plain);
        ClientIdentity.WriteAtomic(_sessionPath, encrypted);
    }

    public AuthSession? Load()
    {
        if (!File.Exists(_sessionPath))
        {
            return null;
        }

        try
        {
            var encrypted = File.ReadAllBytes(_sessionPath);
            var plain = _identity.Cipher.Decrypt(encrypted);
            var payload = JsonSerializer.Deserialize<PersistedSession>(plain, JsonOptions);

            // A blank refresh token counts as no session, but unlike the catch below it leaves the
            // file where it is.
            if (payload is null || string.IsNullOrWhiteSpace(payload.RefreshToken))
            {
                return null;
            }

            return new AuthSession
            {
                UserPk = payload.UserPk,
                UserId = payload.UserId,
                ProgramName = payload.ProgramName,
                ProgramVersion = payload.ProgramVersion,
                LicenseType = payload.LicenseType,
                UtilityInstallNo = payload.UtilityInstallNo,
                ServerTime = payload.ServerTime,
                ExpiresAt = payload.ExpiresAt,
                AccessToken = payload.AccessToken,
                RefreshToken = payload.RefreshToken,
                TokenExpiresAt = payload.TokenExpiresAt
            };
        }
        catch
        {
            // The suffix is UTC to the second, as in session.dat.corrupt-yyyyMMddHHmmss. A second
            // failure in the same second finds that name taken, the non-overwriting Move throws,
            // and the file stays put.
            var broken = _sessionPath + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            try
            {
                File.Move(_sessionPath, broken, false);
            }
            catch
            {
                // 세션 파일을 옮기지 못해도 이번 로그인은 계속합니다.
            }

            return null;
        }
    }

    /// <summary>
    /// Does nothing when no session file exists.
    /// </summary>
    public void Clear()
    {
        if (File.Exists(_sessionPath))
        {
            File.Delete(_sessionPath);
        }
    }

    private sealed class PersistedSession
    {
        public int UserPk { get; set; }
        public string UserId { get; set; } = string.Empty;
        /// <summary>
        /// This default is kept when the stored JSON has no programName.
        /// </summary>
        public string ProgramName { get; set; } = "ClipFinder";
        public string ProgramVersion { get; set; } = string.Empty;
        public string LicenseType { get; set; } = string.Empty;
        public string UtilityInstallNo { get; set; } = string.Empty;
        public DateTime ServerTime { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public DateTime TokenExpiresAt { get; set; }
    }
}
