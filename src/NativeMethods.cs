/*
 * Lets a second launch reach the running copy. Both register the same named window message, the
 * newcomer posts it to every top-level window, and the running window's hook turns it into the
 * OnShowWindowBroadcast event, which MainWindow handles on its dispatcher.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Ratatosk;

/// <summary>
/// Win32 interop helpers for single-instance show-window message passing.
/// Uses RegisterWindowMessage so any running instance can be informed to show itself.
/// </summary>
internal static class NativeMethods
{
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint RegisterWindowMessage(string lpString);

    /// <summary>
    /// RegisterWindowMessage returns the same id for the same string in every process, so both
    /// instances agree on it.
    /// </summary>
    private static readonly uint WM_SHOW   = RegisterWindowMessage("Ratatosk_ShowWindow_v1");
    private static readonly nint HWND_BROADCAST = new(0xFFFF);

    internal static event Action? OnShowWindowBroadcast;

    /// <summary>Called by the incoming instance to ask the running instance to show itself.</summary>
    internal static void BroadcastShowWindow() =>
        PostMessage(HWND_BROADCAST, WM_SHOW, nint.Zero, nint.Zero);

    /// <summary>
    /// Hooks WndProc on a WPF Window so it reacts to the WM_SHOW broadcast.
    /// </summary>
    internal static void HookWindow(Window window)
    {
        var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
        source?.AddHook(WndProc);
    }

    private static nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Only this id is handled; every other message passes on to WPF unchanged.
        if ((uint)msg == WM_SHOW)
        {
            OnShowWindowBroadcast?.Invoke();
            handled = true;
        }
        return nint.Zero;
    }
}
