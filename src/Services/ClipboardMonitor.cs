/*
 * Start must run once the window has an HWND, since it hooks that window's message loop and
 * registers it as a clipboard listener. Dispose undoes both steps.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ClipFinder.Services;

/// <summary>
/// Raises an event whenever the Windows clipboard content changes. Uses
/// <c>AddClipboardFormatListener</c> so change notifications are delivered
/// without polling.
/// </summary>
public sealed class ClipboardMonitor : IDisposable
{
    /// <summary>
    /// WM_CLIPBOARDUPDATE, which Windows posts to each window registered through
    /// AddClipboardFormatListener.
    /// </summary>
    private const int WmClipboardUpdate = 0x031D;

    private HwndSource? _source;
    private IntPtr _handle;

    public event EventHandler? ClipboardChanged;

    public void Start(Window window)
    {
        // The handle is zero before the window's source exists, in which case FromHwnd yields null
        // and AddHook fails.
        _handle = new WindowInteropHelper(window).Handle;
        _source = HwndSource.FromHwnd(_handle);
        _source.AddHook(WndProc);
        // The result is ignored, so a failed registration leaves the hook in place but no updates
        // arrive.
        _ = AddClipboardFormatListener(_handle);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmClipboardUpdate)
        {
            ClipboardChanged?.Invoke(this, EventArgs.Empty);
        }

        // handled stays false, so the window's other handlers still see every message.
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
        {
            _ = RemoveClipboardFormatListener(_handle);
        }

        _source?.RemoveHook(WndProc);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
}
