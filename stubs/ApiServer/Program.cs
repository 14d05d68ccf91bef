// Stand-in for ClipFinder's web API: it answers the calls AuthenticationService makes, in the same
// wire format. Accounts live in memory only, and as a licence server's stand-in it never grants a
// licence, so no session is ever handed out.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "apisettings.json")));
var baseUrl = new Uri(settings.RootElement.GetProperty("BaseUrl").GetString()!);

var app = WebApplication.CreateBuilder(args).Build();
app.Urls.Add(baseUrl.GetLeftPart(UriPartial.Authority));

var accounts = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
var api = app.MapGroup(baseUrl.AbsolutePath);

IResult Refuse(int status, string message) => Results.Json(new { message, shouldExit = false }, statusCode: status);

api.MapPost("register.php", (Account account) =>
    accounts.TryAdd(account.UserId, account.Password)
        ? Results.Json(new { message = "회원가입이 완료되었습니다." })
        : Refuse(StatusCodes.Status409Conflict, "이미 사용 중인 아이디입니다."));

api.MapPost("login.php", (Account account) =>
    accounts.TryGetValue(account.UserId, out var password) && password == account.Password
        ? Refuse(StatusCodes.Status403Forbidden, "이 계정에는 사용할 수 있는 라이선스가 없습니다.")
        : Refuse(StatusCodes.Status401Unauthorized, "아이디 또는 비밀번호가 올바르지 않습니다."));

api.MapPost("refresh.php", () => Refuse(StatusCodes.Status401Unauthorized, "저장된 로그인이 만료되었습니다. 다시 로그인하세요."));
api.MapPost("validate.php", () => Refuse(StatusCodes.Status403Forbidden, "라이선스가 유효하지 않습니다."));
api.MapPost("uninstall.php", () => Results.Json(new { message = string.Empty }));

api.MapGet("forgot-password.php", () => Results.Content(
    "<!DOCTYPE html><html lang=\"ko\"><meta charset=\"utf-8\"><title>비밀번호 찾기</title>" +
    "<h1>비밀번호 찾기</h1><p>대체 서버에서는 비밀번호를 찾을 수 없습니다. 새 아이디로 회원가입하세요.</p></html>",
    "text/html; charset=utf-8"));
api.MapGet("privacy.php", () => Results.Content(
    "<!DOCTYPE html><html lang=\"ko\"><meta charset=\"utf-8\"><title>개인정보 처리방침</title>" +
    "<h1>개인정보 처리방침</h1><p>대체 서버는 계정을 메모리에만 두며, 서버가 멈추면 모두 사라집니다.</p></html>",
    "text/html; charset=utf-8"));

app.Run();

internal sealed record Account(string UserId, string Password);
