/*
 * Reports the bot's state to the manager that started it: connects to the manager's named pipe and
 * writes one JSON line per change, with a rising sequence number, the status (the manager's
 * numbers), gold, HP/MP and their maxima, the fatigue snapshot, and that it runs clientless.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using RSBot.Core;
using RSBot.Core.Event;

namespace garlaFenBot;

internal sealed class ManagerReport
{
    public const int OpeningBot = 2, OpeningClient = 4, LoggingIn = 5, InGame = 6, Disconnected = 10, Error = 11;

    private readonly object _sync = new();
    private readonly StreamWriter _writer;
    private long _sequence;
    private int _status;
    private string _error = "";
    private string _last;

    public ManagerReport(string pipeName)
    {
        try
        {
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            pipe.Connect(5000);
            _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        }
        catch (Exception e) when (e is IOException or TimeoutException)
        {
            Log.Warn($"Manager pipe {pipeName} not reached: {e.Message}");
        }
        EventManager.SubscribeEvent("OnTick", Write);
    }

    public void Status(int status, string error = "")
    {
        lock (_sync)
        {
            _status = status;
            _error = error;
            Write();
        }
    }

    private void Write()
    {
        lock (_sync)
        {
            var player = Game.Ready ? Game.Player : null;
            var fatigue = Game.Fatigue.GetSnapshot();
            var body = JsonSerializer.Serialize(new
            {
                status = _status,
                character = player?.Name ?? "",
                gold = player?.Gold ?? 0,
                hp = player?.Health ?? 0,
                hpMax = player?.MaximumHealth ?? 0,
                mp = player?.Mana ?? 0,
                mpMax = player?.MaximumMana ?? 0,
                fatigue = new
                {
                    state = fatigue.State.ToString(),
                    remainingSeconds = fatigue.RemainingSeconds,
                    secondsSpent = fatigue.SecondsSpent,
                    fullExpHours = fatigue.FullExpHours,
                    totalRewardHours = fatigue.TotalRewardHours
                },
                clientless = true,
                error = _error
            });
            if (body == _last || _writer == null)
                return;
            _last = body;
            try
            {
                _writer.WriteLine($"{{\"seq\":{++_sequence},{body.Substring(1)}");
            }
            catch (IOException)
            {
            }
        }
    }
}
