/*
 * Win32 imports used to restore and focus another manager's window, check visibility and set
 * desktop window manager attributes.
 */
using System;
using System.Runtime.InteropServices;

namespace JalleLin;

internal static class Native
{
    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr hWnd);

    /// <summary>
    /// Returns an HRESULT-style int rather than a bool.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr window, int attribute,
        ref int value, int valueSize);
}
