/*
 * Modal login dialog. The login button and Enter in the password box both run LoginAsync, which
 * calls AuthenticationService.LoginAsync. On success it sets Session and DialogResult so the
 * caller's ShowDialog returns true. Registration runs in a child dialog and prefills the user id.
 * The service is disposed when the window closes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ClipFinder.Models;
using ClipFinder.Services;

namespace ClipFinder;

public partial class LoginWindow : Window
{
    private readonly AuthenticationService _authentication;

    public AuthSession? Session { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
        ComputerNameText.Text = "유틸리티 설치 고유번호: " + Environment.MachineName;
        _authentication = new AuthenticationService();
        Closed += (_, _) => _authentication.Dispose();
        Loaded += (_, _) => UserIdBox.Focus();
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        await LoginAsync();
    }

    private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marking the key handled before the await stops further processing of the Enter press.
        e.Handled = true;
        await LoginAsync();
    }

    private void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new RegistrationWindow { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }

        UserIdBox.Text = window.RegisteredUserId;
        PasswordBox.Clear();
        MessageText.Text = "회원가입과 14일 무료체험 등록이 완료되었습니다. 비밀번호를 입력해 로그인하세요.";
        PasswordBox.Focus();
    }

    private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // Relative resolution depends on a trailing slash: a base path "/app" gives
        // "/forgot-password.php", while "/app/" gives "/app/forgot-password.php".
        var target = new Uri(new Uri(ApiSettings.Load().BaseUrl), "forgot-password.php");
        // UseShellExecute lets the shell open the URL in the default browser.
        Process.Start(new ProcessStartInfo(target.AbsoluteUri)
        {
            UseShellExecute = true
        });
    }

    private async System.Threading.Tasks.Task LoginAsync()
    {
        // Disabling the inputs blocks a second login from a repeated click or Enter while the
        // first is pending.
        LoginButton.IsEnabled = false;
        UserIdBox.IsEnabled = false;
        PasswordBox.IsEnabled = false;
        LoginButton.Content = "확인 중...";
        MessageText.Foreground = new SolidColorBrush(Color.FromRgb(108, 99, 255));
        MessageText.Text = "계정과 라이선스를 확인하고 있습니다.";

        var result = await _authentication.LoginAsync(UserIdBox.Text, PasswordBox.Password);
        // The password is cleared whatever the result, so a failed attempt needs it typed again.
        PasswordBox.Clear();

        // ShouldExit shuts down the whole application, not only this dialog.
        if (result.ShouldExit)
        {
            MessageBox.Show(result.Message, "ClipFinder 인증 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
            return;
        }

        if (result.Success && result.Session is not null)
        {
            Session = result.Session;
            MessageText.Text = result.Session.ExpiryText;
            // Setting DialogResult closes the dialog, so the disabled inputs are never restored.
            DialogResult = true;
            return;
        }

        // On failure the message turns red and the controls are re-enabled for another attempt.
        MessageText.Foreground = new SolidColorBrush(Color.FromRgb(212, 75, 82));
        MessageText.Text = result.Message;
        LoginButton.Content = "로그인";
        LoginButton.IsEnabled = true;
        UserIdBox.IsEnabled = true;
        PasswordBox.IsEnabled = true;
        PasswordBox.Focus();
    }
}
