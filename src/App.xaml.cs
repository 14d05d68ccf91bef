/*
 * Starts the WPF application. A "--uninstall-cleanup" argument runs authentication cleanup and
 * quits without showing any window. Otherwise it tries to restore a saved session and falls back
 * to a modal login dialog. It then opens the main window with the resulting session. An exception
 * during startup shows an error box and shuts the app down.
 */
using System.Linq;
using System.Windows;
using ClipFinder.Models;
using ClipFinder.Services;

namespace ClipFinder;

public partial class App : Application
{
    private MainWindow? _window;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The flag is matched case-insensitively and may appear at any position among the
        // arguments.
        if (e.Args.Any(arg => string.Equals(arg, "--uninstall-cleanup", System.StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                using var cleanup = new AuthenticationService();
                await cleanup.CleanupForUninstallAsync();
            }
            finally
            {
                // Shutdown runs even if the cleanup call throws.
                Shutdown();
            }

            return;
        }

        try
        {
            AuthSession? session = null;
            var sessionMessage = string.Empty;

            // This service is disposed before the login dialog opens, because LoginWindow creates
            // its own AuthenticationService.
            using (var restorer = new AuthenticationService())
            {
                var restored = await restorer.TryRestoreSessionAsync();
                // ShouldExit ends the app whatever the value of Success.
                if (restored.ShouldExit)
                {
                    MessageBox.Show(restored.Message, "ClipFinder 인증 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown();
                    return;
                }

                session = restored.Success ? restored.Session : null;
                // The message is kept only on success and is shown after the main window is
                // created, as an informational notice.
                sessionMessage = restored.Success ? restored.Message : string.Empty;
            }

            if (session is null)
            {
                var login = new LoginWindow();
                // A cancelled dialog and a dialog that closes without a session both quit.
                if (login.ShowDialog() != true || login.Session is null)
                {
                    Shutdown();
                    return;
                }

                session = login.Session;
            }

            _window = new MainWindow(session);
            if (!string.IsNullOrWhiteSpace(sessionMessage))
            {
                MessageBox.Show(sessionMessage, "ClipFinder 오프라인 모드", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (System.Exception exception)
        {
            MessageBox.Show(
                "ClipFinder를 시작할 수 없습니다.\n\n" + exception.Message,
                "ClipFinder",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown();
            return;
        }

        // Every path that reaches this line has assigned _window, because each failure path
        // returns early.
        _window.Show();
    }
}
