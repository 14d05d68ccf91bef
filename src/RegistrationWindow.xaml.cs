/*
 * Runs a registration dialog that collects an id, password, name, email and privacy consent,
 * checks them locally, then awaits the authentication service's registration call. While the call
 * is pending the form is disabled. On success the trimmed id is stored in RegisteredUserId and the
 * dialog closes with a true result. On failure the server message is shown and the form is
 * re-enabled. The service is disposed when the window closes.
 */
using System;
using System.Diagnostics;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Windows;
using ClipFinder.Services;

namespace ClipFinder;

public partial class RegistrationWindow : Window
{
    /// <summary>
    /// Anchored pattern allows 4 to 30 ASCII letters, digits or underscores, so "ab_1" passes while
    /// "abc" and "a-b_c" fail.
    /// </summary>
    private static readonly Regex UserIdPattern = new(
        "^[A-Za-z0-9_]{4,30}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// A single service instance serves every attempt made in this window.
    /// </summary>
    private readonly AuthenticationService _authentication = new();

    public string RegisteredUserId { get; private set; } = string.Empty;

    public RegistrationWindow()
    {
        InitializeComponent();
        Closed += (_, _) => _authentication.Dispose();
        Loaded += (_, _) => UserIdBox.Focus();
    }

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        var validationError = ValidateInput();
        if (validationError is not null)
        {
            MessageText.Text = validationError;
            return;
        }

        // Disabling the inputs before the await stops a second click from starting a duplicate
        // registration while the first one is pending.
        SetFormEnabled(false);
        MessageText.Text = "회원가입과 무료체험 라이선스를 등록하고 있습니다.";

        var result = await _authentication.RegisterAsync(
            UserIdBox.Text.Trim(),
            PasswordBox.Password,
            NameBox.Text,
            EmailBox.Text.Trim());

        // Both password fields are emptied whatever the outcome, so a retry needs them typed
        // again.
        PasswordBox.Clear();
        PasswordConfirmBox.Clear();

        if (result.Success)
        {
            // The id is trimmed here, matching the trimmed value that passed the pattern check and
            // was sent.
            RegisteredUserId = UserIdBox.Text.Trim();
            // Setting DialogResult closes the dialog and hands true back to the caller.
            DialogResult = true;
            return;
        }

        MessageText.Text = result.Message;
        SetFormEnabled(true);
    }

    /// <summary>
    /// Returns the message of the first rule that fails, or null when all pass, so only one problem
    /// is shown at a time.
    /// </summary>
    private string? ValidateInput()
    {
        if (!UserIdPattern.IsMatch(UserIdBox.Text.Trim()))
            return "아이디는 영문, 숫자, 밑줄 4~30자로 입력하세요.";
        if (PasswordBox.Password.Length < 10)
            return "비밀번호는 10자 이상이어야 합니다.";
        if (PasswordBox.Password != PasswordConfirmBox.Password)
            return "비밀번호와 비밀번호 확인이 일치하지 않습니다.";
        if (string.IsNullOrWhiteSpace(NameBox.Text))
            return "이름을 입력하세요.";
        // MailAddress throws on text it cannot parse, including empty input, and any exception
        // here counts as an invalid address.
        try { _ = new MailAddress(EmailBox.Text.Trim()); }
        catch { return "올바른 이메일 주소를 입력하세요."; }
        if (PrivacyConsentBox.IsChecked != true)
            return "개인정보 수집·이용에 동의해야 가입할 수 있습니다.";
        return null;
    }

    private void SetFormEnabled(bool enabled)
    {
        UserIdBox.IsEnabled = enabled;
        PasswordBox.IsEnabled = enabled;
        PasswordConfirmBox.IsEnabled = enabled;
        NameBox.IsEnabled = enabled;
        EmailBox.IsEnabled = enabled;
        PrivacyConsentBox.IsEnabled = enabled;
        RegisterButton.IsEnabled = enabled;
    }

    private void PrivacyPolicyButton_Click(object sender, RoutedEventArgs e) =>
        OpenHomepage("privacy.php");

    private void CancelButton_Click(object sender, RoutedEventArgs e) =>
        DialogResult = false;

    private static void OpenHomepage(string path)
    {
        var settings = ApiSettings.Load();
        var uri = new Uri(new Uri(settings.BaseUrl), path);
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
