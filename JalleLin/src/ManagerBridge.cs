/*
 * Serves line-delimited JSON requests from standard input on a background task and writes one JSON
 * reply per request to standard output. Each request runs synchronously on the form's UI thread,
 * so requests are handled one at a time in arrival order. When input ends, the form is closed.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace JalleLin;

internal sealed class ManagerBridge(ManagerForm form)
{
    /// <summary>
    /// Omitting the BOM and enabling AutoFlush make each reply a clean line that is sent at once.
    /// </summary>
    private readonly StreamWriter output = new(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

    public void Start() => Task.Run(ReadLoop);

    private void ReadLoop()
    {
        using var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
        try
        {
            while (true)
            {
                var line = input.ReadLine();
                if (line is null) break;
                // Oversized lines are answered with id 0 because their id is never parsed.
                if (line.Length > 16_384) { Reply(0, false, null, "Yêu cầu quá dài."); continue; }
                var id = 0;
                try
                {
                    using var document = JsonDocument.Parse(line);
                    id = document.RootElement.GetProperty("id").GetInt32();
                    var action = document.RootElement.GetProperty("action").GetString() ?? "";
                    // Cloning keeps data usable after the document is disposed at the end of the
                    // iteration.
                    var data = document.RootElement.TryGetProperty("data", out var value) ? value.Clone() : default;
                    var result = form.Invoke<object>(() => action == "snapshot" ? form.BridgeSnapshot() : form.BridgeCommand(action, data));
                    Reply(id, true, result, null);
                }
                catch (Exception) { Reply(id, false, null, "Không thực hiện được thao tác Manager. Kiểm tra trạng thái bot và thử lại."); }
            }
        }
        finally { if (!form.IsDisposed) form.BeginInvoke(() => form.Close()); }
    }
    private void Reply(int id, bool ok, object? data, string? error)
        => output.WriteLine(JsonSerializer.Serialize(new { id, ok, data, error }));
}
