/*
 * Read-only dialog that fills its text fields from an AuthSession and a storage path passed in by
 * the caller. Its button only closes it.
 */
using System.Windows;
using ClipFinder.Models;

namespace ClipFinder;

public partial class AppInfoWindow : Window
{
    public AppInfoWindow(AuthSession session, string storagePath)
    {
        InitializeComponent();
        VersionText.Text = $"버전 {session.ProgramVersion}";
        ExpiryText.Text = session.ExpiryText;
        RemainingText.Text = session.RemainingText;
        UserText.Text = session.UserId;
        LicenseText.Text = session.LicenseDisplayName;
        PeriodText.Text = session.PeriodText;
        // The authentication state is derived from IsOffline alone: offline grace period versus
        // online check complete.
        AuthStateText.Text = session.IsOffline ? "오프라인 유예 사용 중" : "온라인 확인 완료";
        ComputerText.Text = session.UtilityInstallNo;
        StorageText.Text = storagePath;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
