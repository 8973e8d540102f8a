/*
 * The members that .NET Framework 4.8 lacks and the manager's first files call: Control.Invoke<T>
 * (Func<T>), used by the bridge to run a request on the UI thread and return its result; nint.Zero,
 * used by Dpapi; and Application.SetHighDpiMode with its HighDpiMode values, which on Windows makes
 * the process system-DPI aware and elsewhere changes nothing and returns false.
 */
#if NETFRAMEWORK
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JalleLin
{
    internal static class Net48Compat
    {
        public static T Invoke<T>(this Control control, Func<T> method) => (T)control.Invoke(method);

        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class Net48ApplicationCompat
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode)
                => mode != HighDpiMode.DpiUnaware && OperatingSystem.IsWindows() && SetProcessDPIAware();
        }

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
    }
}
#endif
