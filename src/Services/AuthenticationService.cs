using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ClipFinder.Models;

namespace ClipFinder.Services;

/// <summary>
/// Talks to the web API at ApiSettings.BaseUrl. Every call is a JSON POST; a 2xx answer accepts,
/// a 4xx answer refuses with a message, and anything else counts as the server being unavailable.
/// </summary>
public sealed class AuthenticationService : IDisposable
{
    private const string ProgramName = "ClipFinder";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly string ProgramVersion =
        typeof(AuthenticationService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    private readonly HttpClient _http;
    private readonly ClientIdentity _identity;
    private readonly AuthSessionStore _store;

    public AuthenticationService()
    {
        var settings = ApiSettings.Load();
        _http = new HttpClient
        {
            BaseAddress = new Uri(settings.BaseUrl),
            Timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds)
        };
        _identity = new ClientIdentity();
        _store = new AuthSessionStore(_identity);
    }

    public async Task<LoginResult> LoginAsync(string userId, string password)
    {
        userId = userId.Trim();
        if (userId.Length == 0 || string.IsNullOrEmpty(password))
            return LoginResult.Fail("아이디와 비밀번호를 입력하세요.");

        var reply = await PostAsync("login.php", new
        {
            userId,
            password,
            deviceUid = _identity.DeviceUid,
            utilityInstallNo = Environment.MachineName,
            programName = ProgramName,
            programVersion = ProgramVersion
        });
        if (reply is null)
            return LoginResult.Unavailable("인증 서버에 연결할 수 없습니다. 인터넷 연결을 확인한 뒤 다시 시도하세요.");
        if (!reply.Accepted || reply.Session is null)
            return reply.ShouldExit ? LoginResult.Fatal(reply.Message) : LoginResult.Fail(reply.Message);

        _store.Save(reply.Session);
        return LoginResult.Ok(reply.Session);
    }

    public async Task<RegistrationResult> RegisterAsync(string userId, string password, string name, string email)
    {
        var reply = await PostAsync("register.php", new
        {
            userId,
            password,
            name,
            email,
            deviceUid = _identity.DeviceUid,
            programName = ProgramName
        });
        if (reply is null)
            return RegistrationResult.Fail("회원가입 서버에 연결할 수 없습니다. 잠시 후 다시 시도하세요.");

        return reply.Accepted ? RegistrationResult.Ok(reply.Message) : RegistrationResult.Fail(reply.Message);
    }

    /// <summary>
    /// Nothing saved gives a plain failure with no message, so the login dialog follows. A saved
    /// session the server can't be asked about is let through offline only while its licence is
    /// unexpired.
    /// </summary>
    public async Task<LoginResult> TryRestoreSessionAsync()
    {
        var saved = _store.Load();
        if (saved is null)
            return LoginResult.Fail(string.Empty);

        var reply = await PostAsync("refresh.php", SessionRequest(saved));
        if (reply is null)
        {
            if (HasExpired(saved))
                return LoginResult.Unavailable("라이선스 서버에 연결할 수 없고 저장된 라이선스가 만료되었습니다.");

            saved.IsOffline = true;
            return LoginResult.Ok(
                saved,
                "라이선스 서버에 연결할 수 없어 오프라인 모드로 시작합니다.\n" +
                $"저장된 라이선스: {saved.ExpiryText}. 다음 확인 때 다시 연결합니다.");
        }

        if (!reply.Accepted || reply.Session is null)
        {
            _store.Clear();
            return reply.ShouldExit ? LoginResult.Fatal(reply.Message) : LoginResult.Fail(reply.Message);
        }

        Renew(saved, reply.Session);
        return LoginResult.Ok(saved);
    }

    /// <summary>
    /// An accepted check updates the caller's own session object, which the main window re-reads.
    /// </summary>
    public async Task<EntitlementResult> ValidateEntitlementAsync(AuthSession session)
    {
        var reply = await PostAsync("validate.php", SessionRequest(session));
        if (reply is null)
            return EntitlementResult.Unavailable();
        if (!reply.Accepted || reply.Session is null)
            return reply.ShouldExit ? EntitlementResult.Fatal(reply.Message) : EntitlementResult.Invalid(reply.Message);

        Renew(session, reply.Session);
        return EntitlementResult.Valid();
    }

    /// <summary>
    /// Tells the server this installation leaves (best effort), then removes the saved session and
    /// the Auth folder with its key and device id.
    /// </summary>
    public async Task CleanupForUninstallAsync()
    {
        var saved = _store.Load();
        await PostAsync("uninstall.php", new
        {
            deviceUid = _identity.DeviceUid,
            userId = saved?.UserId ?? string.Empty,
            refreshToken = saved?.RefreshToken ?? string.Empty,
            programName = ProgramName
        });
        // The Auth folder holds session.dat too, so removing it removes the saved session.
        if (Directory.Exists(_identity.RootPath))
            Directory.Delete(_identity.RootPath, true);
    }

    public void Dispose() => _http.Dispose();

    private object SessionRequest(AuthSession session) => new
    {
        userId = session.UserId,
        accessToken = session.AccessToken,
        refreshToken = session.RefreshToken,
        deviceUid = _identity.DeviceUid,
        programName = ProgramName,
        programVersion = ProgramVersion
    };

    /// <summary>
    /// The server's own clock, when it was last reached, counts too, so turning the local clock
    /// back does not stretch the licence.
    /// </summary>
    private static bool HasExpired(AuthSession session)
    {
        if (session.ExpiresAt is not { } expiresAt)
            return false;

        var now = DateTime.UtcNow;
        var serverTime = session.ServerTime.ToUniversalTime();
        return expiresAt.ToUniversalTime() <= (serverTime > now ? serverTime : now);
    }

    private void Renew(AuthSession session, AuthSession renewed)
    {
        session.LicenseType = renewed.LicenseType;
        session.ServerTime = renewed.ServerTime;
        session.ExpiresAt = renewed.ExpiresAt;
        session.AccessToken = renewed.AccessToken;
        session.RefreshToken = renewed.RefreshToken;
        session.TokenExpiresAt = renewed.TokenExpiresAt;
        session.IsOffline = false;
        _store.Save(session);
    }

    /// <summary>
    /// Null when the server could not be reached, timed out, failed, or did not answer in the
    /// expected form.
    /// </summary>
    private async Task<ApiReply?> PostAsync(string path, object body)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(path, body, JsonOptions);
            if (!response.IsSuccessStatusCode && (int)response.StatusCode is < 400 or >= 500)
                return null;

            var reply = await response.Content.ReadFromJsonAsync<ApiReply>(JsonOptions);
            if (reply is null)
                return null;

            reply.Accepted = response.IsSuccessStatusCode;
            return reply;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                              or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private sealed class ApiReply
    {
        [JsonIgnore]
        public bool Accepted { get; set; }
        public string Message { get; set; } = string.Empty;
        public bool ShouldExit { get; set; }
        public AuthSession? Session { get; set; }
    }
}
