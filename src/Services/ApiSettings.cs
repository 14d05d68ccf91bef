/*
 * Reads API settings from a JSON resource embedded in the assembly and checks them on every call.
 * It rejects a base URL that is not absolute HTTPS or that carries user info, and a timeout
 * outside 3 to 60 seconds. It then returns the settings with the base URL ending in a slash.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace ClipFinder.Services;

public sealed class ApiSettings
{
    public string BaseUrl { get; set; } = string.Empty;
    /// <summary>
    /// Ten seconds applies when the JSON omits this property.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 10;

    public static ApiSettings Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ClipFinder.apisettings.json")
            ?? throw new InvalidDataException("내장 API 설정을 찾을 수 없습니다.");
        var settings = JsonSerializer.Deserialize<ApiSettings>(stream)
            ?? throw new InvalidDataException("내장 API 설정을 읽을 수 없습니다.");

        if (!Uri.TryCreate(settings.BaseUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidDataException("API 주소는 사용자 정보가 포함되지 않은 HTTPS 주소여야 합니다.");
        }

        if (settings.TimeoutSeconds is < 3 or > 60)
            throw new InvalidDataException("API 제한 시간은 3~60초여야 합니다.");

        settings.BaseUrl = uri.AbsoluteUri.EndsWith('/') ? uri.AbsoluteUri : uri.AbsoluteUri + "/";
        return settings;
    }
}
