/*
 * Starts the manager only when a launcher runs it as a bridge with a bot folder, and refuses to
 * run beside another manager in the same user session. It then opens the manager form with a
 * bridge attached. Each refusal is written to standard output as one JSON line with id 0 and ok
 * false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace JalleLin;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Only the exact order --bridge, --bot-root, folder is accepted, and any other command
        // line exits at once with no output.
        var bridge = args.Length == 3 && args[0] == "--bridge" && args[1] == "--bot-root";
        if (!bridge) return;
        foreach (var process in Process.GetProcessesByName("jallelin"))
        {
            try
            {
                // Skips itself and processes in other Windows sessions. A process that throws
                // while being queried drops into the empty catch, the loop moves on, and finally
                // disposes each one.
                if (process.Id == Environment.ProcessId ||
                    process.SessionId != Process.GetCurrentProcess().SessionId) continue;
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    Native.ShowWindow(process.MainWindowHandle, 9);
                    Native.SetForegroundWindow(process.MainWindowHandle);
                }
                if (bridge)
                    Console.Out.WriteLine(JsonSerializer.Serialize(new
                    { id = 0, ok = false, error = "Manager đang mở ở cửa sổ khác." }));
                else if (process.MainWindowHandle == IntPtr.Zero)
                    MessageBox.Show("Manager đang chạy trong launcher hoặc khay hệ thống.", "jalleLin");
                return;
            }
            catch (Exception)
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        // The mutex is held until Main returns, so a second start in the same session finds it
        // already owned and stops here.
        using var singleInstance = new Mutex(true, "Local\\jalleLin-CurrentUser", out var created);
        if (!created)
        {
            if (bridge)
                Console.Out.WriteLine(JsonSerializer.Serialize(new
                { id = 0, ok = false, error = "Manager đang mở ở cửa sổ khác." }));
            else
                MessageBox.Show("Manager đang chạy trong launcher hoặc một cửa sổ khác.", "jalleLin");
            return;
        }
        var botRoot = bridge ? Path.GetFullPath(args[2]) : null;
        if (bridge && !File.Exists(Path.Combine(botRoot!, "garlaFenBot.exe")))
        {
            Console.Out.WriteLine(JsonSerializer.Serialize(new
            {
                id = 0,
                ok = false,
                error = "Không tìm thấy garlaFenBot.exe trong thư mục đã chọn."
            }));
            return;
        }
        ApplicationConfiguration.Initialize();
        var form = new ManagerForm(botRoot, bridge);
        if (bridge)
        {
            // Reading Handle creates the native window before the bridge starts and before
            // Application.Run shows the form.
            _ = form.Handle;
            new ManagerBridge(form).Start();
        }
        Application.Run(form);
    }
}
