/*
 * Keeps a newest-first, observable list of clipboard clips and shows it through a filtered
 * collection view, saving the whole list through the store after every change. Clipboard change
 * events from the monitor become text or image clips, and repeated text is moved to the top
 * instead of being added again. Each edit follows one order: change the in-memory list, trim it by
 * age and count, save, and delete image files of removed clips only after the save succeeds. If
 * the save fails, the removed rows are put back. Closing only hides the window to the tray; the
 * tray's exit command or a rejected licence shuts the app down, and a 15-minute timer rechecks the
 * licence.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ClipFinder.Models;
using ClipFinder.Services;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using WindowsClipboard = System.Windows.Clipboard;

namespace ClipFinder;

public partial class MainWindow : Window
{
    private readonly System.Windows.Forms.NotifyIcon _tray;
    private readonly ObservableCollection<ClipItem> _clips = new();
    private readonly ClipStore _store = new();
    private readonly ClipboardMonitor _monitor = new();
    private readonly AuthSession _session;
    private readonly AuthenticationService _authentication = new();
    /// <summary>
    /// Started only after history loads successfully, so the licence is not rechecked while the app
    /// is stopped on a load error.
    /// </summary>
    private readonly DispatcherTimer _entitlementTimer = new() { Interval = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Key taken from a filter radio button's Tag; FilterClip treats "All" and any unrecognized key
    /// as "show everything".
    /// </summary>
    private string _filter = "All";
    /// <summary>
    /// Set by the pause button, by a failed history load and by a rejected licence; while it is
    /// true, OnClipboardChanged records nothing.
    /// </summary>
    private bool _paused = false;
    /// <summary>
    /// True while CopyItemAsync writes to the clipboard, so the change event that write causes is
    /// not recorded as a new clip.
    /// </summary>
    private bool _internalClipboardChange;
    /// <summary>
    /// OnClosing cancels every close unless this is set, so ExitApplication must set it before
    /// calling Close.
    /// </summary>
    private bool _reallyClose;
    /// <summary>
    /// Drops clipboard events that arrive while an earlier add is still awaiting its save, so two
    /// adds never interleave on _clips.
    /// </summary>
    private bool _handlingClipboard;
    /// <summary>
    /// A tick can fire while the previous async check is still waiting on the server; this flag
    /// skips that tick.
    /// </summary>
    private bool _validatingEntitlement;
    public ICollectionView ClipsView { get; }

    public MainWindow(AuthSession session)
    {
        _session = session;
        InitializeComponent();
        // The default view wraps _clips, so filtering and refreshing change only what is shown,
        // never the list that gets saved.
        ClipsView = CollectionViewSource.GetDefaultView(_clips);
        ClipsView.Filter = FilterClip;
        DataContext = this;
        _tray = CreateTrayIcon();
        HeaderUserText.Text = _session.UserId + "님";
        RefreshLicenseDisplay();

        Loaded += OnLoaded;
        Closing += OnClosing;
        KeyDown += OnKeyDown;
        _entitlementTimer.Tick += ValidateEntitlement_Tick;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Sorted newest first because TrimHistory and RestoreRows both treat index 0 as the
            // newest clip.
            var loaded = await _store.LoadAsync();
            foreach (var item in loaded.OrderByDescending(x => x.CreatedAt)) _clips.Add(item);
        }
        catch (Exception ex)
        {
            // Protect the existing file from being overwritten with an empty list.
            _paused = true;
            StatusText.Text = "저장 기록을 불러오지 못해 감시를 중지했습니다.";
            MessageBox.Show(ex.Message, "ClipFinder 저장소 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            RefreshView();
            return;
        }

        // Subscribing only after a successful load means no clip can be added to, and saved over,
        // a history that failed to load.
        _monitor.ClipboardChanged += OnClipboardChanged;
        _monitor.Start(this);
        _entitlementTimer.Start();
        RefreshView();
    }

    private System.Windows.Forms.NotifyIcon CreateTrayIcon()
    {
        var icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application,
            Text = "ClipFinder - 클립보드 기록 중",
            Visible = true
        };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        // NotifyIcon callbacks run outside the WPF dispatcher, so each action is marshalled back
        // with Dispatcher.Invoke.
        menu.Items.Add("ClipFinder 열기", null, (_, _) => Dispatcher.Invoke(ShowFromTray));
        menu.Items.Add("종료", null, (_, _) => Dispatcher.Invoke(ExitApplication));
        icon.ContextMenuStrip = menu;
        icon.DoubleClick += (_, _) => Dispatcher.Invoke(ShowFromTray);
        return icon;
    }

    private void ShowFromTray() { Show(); WindowState = WindowState.Normal; Activate(); }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_reallyClose)
            return;

        // Cancelling the close keeps the window object, the monitor and the tray alive; recording
        // continues while hidden.
        e.Cancel = true;
        Hide();
        _tray.ShowBalloonTip(1200, "ClipFinder", "창을 닫아도 클립보드 기록은 계속됩니다.", System.Windows.Forms.ToolTipIcon.Info);
    }

    private void ExitApplication()
    {
        // Must be set before Close, or OnClosing would cancel the close and hide the window again.
        _reallyClose = true;
        // Disposing the monitor first stops clipboard events from arriving during shutdown.
        _monitor.Dispose();
        _entitlementTimer.Stop();
        _authentication.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        Close();
        WpfApplication.Current.Shutdown();
    }

    private async void OnClipboardChanged(object? sender, EventArgs e)
    {
        if (_paused || _handlingClipboard || _internalClipboardChange) return;
        string? text = null;
        BitmapSource? image = null;
        try
        {
            // Opening the clipboard fails while another program holds it; the change is skipped.
            var snapshot = WindowsClipboard.GetDataObject();
            // Text is preferred: an image is read only when no Unicode text is present, so data
            // offered in both forms is stored as text.
            if (snapshot?.GetDataPresent(System.Windows.DataFormats.UnicodeText) == true)
                text = snapshot.GetData(System.Windows.DataFormats.UnicodeText) as string;
            if (text is null && snapshot?.GetDataPresent(System.Windows.DataFormats.Bitmap) == true)
                image = snapshot.GetData(System.Windows.DataFormats.Bitmap) as BitmapSource;
        }
        catch (Exception)
        {
            text = null;
            image = null;
        }
        // The flag covers only the add and its save; reading the clipboard above needs no guard
        // because it does not await.
        _handlingClipboard = true;
        try
        {
            if (text is not null) await AddTextAsync(text);
            else if (image is not null) await AddImageAsync(image);
        }
        finally
        {
            _handlingClipboard = false;
        }
    }

    private async Task AddTextAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Duplicate text is matched by exact string equality; a copy that differs only in
        // whitespace or case becomes a new clip.
        var existing = _clips.FirstOrDefault(x => x.Kind == ClipKind.Text && x.Text == text);
        if (existing != null)
        {
            // A repeat copy bumps its count and timestamp and moves to index 0, keeping the list
            // ordered newest first.
            existing.CopyCount++;
            existing.CreatedAt = DateTime.Now;
            _clips.Remove(existing);
            _clips.Insert(0, existing);

            // Save first and clean up orphaned images after a successful save.
        }
        else
        {
            var item = new ClipItem { Kind = ClipKind.Text, Text = text, Category = GuessCategory(text) };
            _clips.Insert(0, item);
        }

        // Trimming happens before the save so the saved file never exceeds the limits; image files
        // are deleted only once that save succeeds.
        var removed = TrimHistory();
        if (await PersistAndRefreshAsync("텍스트를 저장했습니다"))
            foreach (var trimmed in removed) _store.DeleteImage(trimmed);
        else
            // The saved history still holds the trimmed rows, so they go back into the list.
            RestoreRows(removed);
    }

    private async Task AddImageAsync(BitmapSource source)
    {
        // The image file is written before the clip joins the list, so a listed image clip always
        // has its file.
        var item = new ClipItem { Kind = ClipKind.Image };
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));

        await using var stream = new MemoryStream();
        try
        {
            encoder.Save(stream);
            await _store.SaveImageAsync(item, stream.ToArray());
        }
        catch (Exception)
        {
            StatusText.Text = "이미지를 저장하지 못했습니다.";
            return;
        }

        _clips.Insert(0, item);
        var removed = TrimHistory();

        // On failure the new clip is removed and its file deleted, leaving memory and disk
        // matching the history saved before.
        if (await PersistAndRefreshAsync("이미지를 저장했습니다"))
        {
            foreach (var trimmed in removed)
                _store.DeleteImage(trimmed);
        }
        else
        {
            // No record references the new image if its save did not complete.
            _clips.Remove(item);
            _store.DeleteImage(item);
            RestoreRows(removed);
        }
    }

    private static string GuessCategory(string text) => Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https") ? "링크" :
                                                         text.Contains("public ") || text.Contains("class ") || text.Contains("function ") || text.Contains("=>") ? "코드" : "미분류";

    /// <summary>
    /// Returns the clips it removed so callers can delete their images after a successful save or
    /// restore the rows after a failed one.
    /// </summary>
    private List<ClipItem> TrimHistory()
    {
        var removed = new List<ClipItem>();
        var retentionLimit = DateTime.Now.AddDays(-30);
        // ToList snapshots the matches first, because removing from _clips while enumerating it
        // would throw.
        foreach (var old in _clips.Where(x => !x.IsFavorite && x.CreatedAt < retentionLimit).ToList())
        {
            _clips.Remove(old);
            removed.Add(old);
        }

        // Example: with 502 clips, the last two non-favorite clips (the oldest) go. If every
        // remaining clip is a favorite, the loop stops and the list can stay above 500.
        while (_clips.Count > 500)
        {
            var old = _clips.LastOrDefault(x => !x.IsFavorite);
            if (old is null) break;
            _clips.Remove(old);
            removed.Add(old);
        }

        return removed;
    }

    private bool FilterClip(object obj)
    {
        if (obj is not ClipItem item) return false;
        var q = SearchBox?.Text?.Trim() ?? "";
        // Image clips have no Text, so the search matches their Preview instead; the comparison
        // ignores case under the current culture.
        if (q.Length > 0 && !(item.Text ?? item.Preview).Contains(q, StringComparison.CurrentCultureIgnoreCase)) return false;
        return _filter switch
        {
            "Favorite" => item.IsFavorite,
            "Text" => item.Kind == ClipKind.Text,
            "Image" => item.Kind == ClipKind.Image,
            var f when f.StartsWith("Category:") => item.Category == f[9..],
            _ => true
        };
    }

    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events raised before the window has loaded are ignored.
        if (!IsLoaded || sender is not RadioButton r) return;
        _filter = r.Tag?.ToString() ?? "All";
        ListTitle.Text = r.Content?.ToString() ?? "전체 클립";
        RefreshView();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // SearchHint may not exist yet when this first fires, so it is checked for null.
        if (SearchHint is not null) SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        RefreshView();
    }

    private void RefreshView()
    {
        ClipsView?.Refresh();
        if (CountText is null) return;

        // Counts only the clips that pass the current filter, while the selection count covers all
        // clips, including hidden ones.
        int visibleCount = ClipsView?.Cast<object>().Count() ?? 0;
        int selectedCount = _clips.Count(x => x.IsSelected);
        CountText.Text = selectedCount > 0 ? $"{visibleCount}개 · {selectedCount}개 선택" : $"{visibleCount}개";
        DeleteSelectedButton.ToolTip = $"선택한 {selectedCount}개 항목 삭제";
        DeleteSelectedButton.Visibility = selectedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClipList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ClipList.SelectedItem is not ClipItem item)
        {
            EmptyPreview.Visibility = Visibility.Visible;
            TextPreviewPanel.Visibility = Visibility.Collapsed;
            ImagePreviewPanel.Visibility = Visibility.Collapsed;
            return;
        }

        EmptyPreview.Visibility = Visibility.Collapsed;
        TextPreviewPanel.Visibility = item.Kind == ClipKind.Text ? Visibility.Visible : Visibility.Collapsed;
        ImagePreviewPanel.Visibility = item.Kind == ClipKind.Image ? Visibility.Visible : Visibility.Collapsed;
        TextPreview.Text = item.Text ?? "";
        ImagePreview.Source = item.Kind == ClipKind.Image ? LoadImage(item) : null;
    }

    private BitmapImage? LoadImage(ClipItem item)
    {
        var bytes = _store.LoadImageBytes(item);
        if (bytes is null) return null;

        using var stream = new MemoryStream(bytes);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the stream on return leaves
        // the bitmap usable; Freeze makes it read-only and usable from any thread.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = stream;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
    private async void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        if (ClipList.SelectedItem is not ClipItem item) return;
        await CopyItemAsync(item);
    }

    private async Task CopyItemAsync(ClipItem item)
    {
        try
        {
            // Held until the save finishes, so the clipboard change raised by SetText or SetImage
            // is ignored by OnClipboardChanged.
            _internalClipboardChange = true;
            if (item.Kind == ClipKind.Text)
                WindowsClipboard.SetText(item.Text ?? "");
            else
            {
                var bmp = LoadImage(item);
                if (bmp is not null) WindowsClipboard.SetImage(bmp);
            }
            // Copying from the history bumps the count but leaves the clip's timestamp and
            // position unchanged.
            item.CopyCount++;
            await PersistAndRefreshAsync("클립보드에 복사했습니다");
        }
        catch
        {
            StatusText.Text = "복사에 실패했습니다";
        }
        finally { _internalClipboardChange = false; }
    }

    private async void FavoriteStar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double click toggles the favorite; Handled stops the card underneath from also
        // treating it as a copy.
        if (e.ClickCount != 2 || sender is not FrameworkElement el || el.DataContext is not ClipItem item) return;
        e.Handled = true;
        item.IsFavorite = !item.IsFavorite;
        await PersistAndRefreshAsync(item.IsFavorite ? "즐겨찾기에 추가했습니다" : "즐겨찾기에서 제거했습니다");
    }

    private async void ClipCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2 || sender is not FrameworkElement el || el.DataContext is not ClipItem item) return;
        // Double clicks on a card's checkbox are left to the checkbox instead of copying the clip.
        if (FindVisualParent<CheckBox>(e.OriginalSource as DependencyObject) != null) return;
        e.Handled = true;
        ClipList.SelectedItem = item;
        await CopyItemAsync(item);
    }

    /// <summary>
    /// The element itself or its nearest ancestor of type T, or null. Text elements such as a Run
    /// are not visuals, so their logical parent is followed instead.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null)
        {
            if (element is T match) return match;
            element = element is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }

        return null;
    }

    /// <summary>
    /// Ticking a checkbox changes only IsSelected, so the count text and delete button are
    /// refreshed here.
    /// </summary>
    private void ClipSelect_Click(object sender, RoutedEventArgs e) => RefreshView();

    private async void ClipSelect_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el || el.DataContext is not ClipItem item) return;
        e.Handled = true;
        // A double click on a card's checkbox deletes that single clip.
        await DeleteItemsAsync(new[] { item });
    }

    private async void DeleteSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = _clips.Where(x => x.IsSelected).ToList();
        if (selected.Count == 0) return;
        await DeleteItemsAsync(selected);
    }

    private async Task DeleteItemsAsync(IEnumerable<ClipItem> items)
    {
        // Materialized first so removing from _clips cannot disturb an enumeration that reads it.
        var targets = items.ToList();
        foreach (var item in targets) _clips.Remove(item);

        if (await PersistAndRefreshAsync(targets.Count == 1 ? "클립을 삭제했습니다" : $"클립 {targets.Count}개를 삭제했습니다"))
        {
            foreach (var item in targets) _store.DeleteImage(item);
        }
        else
        {
            // Restore the removed rows so the UI still matches the saved history.
            RestoreRows(targets);
        }
    }

    /// <summary>
    /// Puts rows removed before a failed save back at their place in the newest-first order, so a
    /// later trim still drops the oldest.
    /// </summary>
    private void RestoreRows(IEnumerable<ClipItem> rows)
    {
        foreach (var row in rows)
            _clips.Insert(_clips.TakeWhile(x => x.CreatedAt >= row.CreatedAt).Count(), row);
    }

    private void ClipContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // A ContextMenu does not inherit its card's DataContext, so it is copied from the
        // placement target so the menu items can bind to the clip.
        if (sender is ContextMenu menu && menu.PlacementTarget is FrameworkElement target)
            menu.DataContext = target.DataContext;
    }

    private async void CategoryMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { DataContext: ClipItem item } menu) return;
        // The menu item's Tag holds the category name; a missing Tag falls back to "미분류".
        item.Category = menu.Tag?.ToString() ?? "미분류";
        await PersistAndRefreshAsync("'" + item.Category + "' 분류로 변경했습니다");
    }

    private async void ClipCategory_DropDownClosed(object sender, EventArgs e)
    {
        if (sender is not ComboBox { DataContext: ClipItem item }) return;
        // Saves the item's current Category whenever the drop-down closes, even when the value did
        // not change.
        await PersistAndRefreshAsync("'" + item.Category + "' 분류로 변경했습니다");
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        _paused = !_paused;
        // Paused shows a play triangle, meaning "resume"; running shows two pause bars.
        PauseIcon.Data = System.Windows.Media.Geometry.Parse(_paused ? "M6,3 L21,12 L6,21 Z" : "M4,3 H9 V21 H4 Z M15,3 H20 V21 H15 Z");
        var pauseLabel = _paused ? "클립보드 감시 다시 시작" : "클립보드 감시 일시정지";
        PauseButton.ToolTip = pauseLabel;
        System.Windows.Automation.AutomationProperties.SetName(PauseButton, pauseLabel);
        StatusText.Text = _paused ? "● 클립보드 감시 일시정지" : "● 클립보드 감시 중";
        StatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_paused ? "#FFD18A" : "#9CE6BC"));
    }

    private async void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "ClipFinder 기록을 저장할 폴더를 선택하세요.",
            SelectedPath = _store.RootPath,
            ShowNewFolderButton = true,
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        try
        {
            // The current clips are passed so the store can move the history to the new folder;
            // RootPath is read afterwards to show the folder now in use.
            await _store.ChangeRootAsync(dialog.SelectedPath, _clips);
            StatusText.Text = "✓ 저장 폴더를 변경했습니다";
            MessageBox.Show("앞으로 아래 폴더에 저장됩니다.\n\n" + _store.RootPath, "저장 폴더 변경", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("저장 폴더를 변경하지 못했습니다.\n\n" + ex.Message, "ClipFinder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }



    private void InfoButton_Click(object sender, RoutedEventArgs e)
    {
        var info = new AppInfoWindow(_session, _store.RootPath)
        {
            Owner = this
        };
        info.ShowDialog();
    }

    private void RefreshLicenseDisplay()
    {
        HeaderLicenseText.Text = _session.LicenseDisplayName + " · " + _session.PeriodText + (_session.IsOffline ? " · 오프라인" : string.Empty);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete && ClipList.IsKeyboardFocusWithin)
        {
            var selected = _clips.Where(x => x.IsSelected).ToList();
            if (selected.Count > 0)
                _ = DeleteItemsAsync(selected);
        }

        if (e.Key == Key.Enter && ClipList.IsKeyboardFocusWithin)
            CopyButton_Click(sender, e);

        if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            SearchBox.Focus();
            e.Handled = true;
        }

        if (e.Key == Key.Escape && !string.IsNullOrEmpty(SearchBox.Text)) SearchBox.Clear();
    }

    /// <summary>
    /// Saves the whole list and refreshes the view in both outcomes; false tells callers to roll
    /// back their in-memory change.
    /// </summary>
    private async Task<bool> PersistAndRefreshAsync(string status)
    {
        try
        {
            await _store.SaveAsync(_clips);
            RefreshView();
            StatusText.Text = "✓ " + status;
            return true;
        }
        catch
        {
            RefreshView();
            StatusText.Text = "저장하지 못했습니다. 기존 기록은 보존됩니다.";
            return false;
        }
    }

    /// <summary>
    /// Three outcomes: server unreachable keeps running and retries on the next tick; valid
    /// refreshes the header; otherwise monitoring is stopped, the message shown, and the app exits.
    /// </summary>
    private async void ValidateEntitlement_Tick(object? sender, EventArgs e)
    {
        if (_validatingEntitlement)
            return;

        _validatingEntitlement = true;
        try
        {
            var result = await _authentication.ValidateEntitlementAsync(_session);
            if (!result.IsAvailable)
            {
                StatusText.Text = "라이선스 서버 연결을 다음 주기에 다시 확인합니다.";
                return;
            }

            if (result.IsValid)
            {
                RefreshLicenseDisplay();
                if (!string.IsNullOrWhiteSpace(result.Message))
                    StatusText.Text = result.Message;
                return;
            }

            // The timer and monitoring are stopped before the modal message box, because another
            // tick or clipboard event could be dispatched while it waits.
            _entitlementTimer.Stop();
            _paused = true;
            MessageBox.Show(result.Message, "ClipFinder 라이선스", MessageBoxButton.OK, MessageBoxImage.Warning);
            ExitApplication();
        }
        finally
        {
            _validatingEntitlement = false;
        }
    }
}
