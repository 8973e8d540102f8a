/*
 * Applies Windows Forms visual styles, default GDI text rendering and system-aware DPI scaling.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
