/*
 * Starts the bot executable as a separate process under mono against the test game server, after
 * writing a profile folder with a Blowfish-encoded accounts file and a character settings file. It
 * then reads the JSON report lines the bot writes to a named pipe. Bot owns the process, pipe and
 * folder and removes them on Dispose. Run reads lines until status 11, which the wrong-password
 * test shows carries the refusal, or status 6 with a known fatigue state. The tests check report
 * order and content, a refused login, logging in again after the server stops, and Blowfish
 * padding.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using RSBot.Core.Network.Protocol;
using RSBot.Core.Tests;
using Xunit;

namespace garlaFenBot.Tests;

public class BotStartTests
{
    /// <summary>garlaFenBot.exe started as the manager does, for a profile of the stand-in's account with these character settings.</summary>
    private sealed class Bot : IDisposable
    {
        private readonly string _folder;
        private readonly NamedPipeServerStream _pipe;
        private readonly StreamReader _reader;
        private readonly Process _process;
        private readonly StringBuilder _output = new();

        public Bot(string password, string settings = "")
        {
            var server = GameFixture.StartServer();
            // A new profile name per bot keeps repeated runs from sharing a folder or pipe name.
            var profile = "Test" + Guid.NewGuid().ToString("N");
            _folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "User", profile);
            Directory.CreateDirectory(_folder);
            // The password varies per test so one run can be refused; the JSON is Blowfish-encoded
            // before it is written as accounts.dat.
            var json = $"[{{\"Username\":\"jalle\",\"Password\":\"{password}\",\"SelectedCharacter\":\"Jalle\"}}]";
            File.WriteAllBytes(Path.Combine(_folder, "accounts.dat"), new Blowfish().Encode(Encoding.UTF8.GetBytes(json)));
            File.WriteAllText(Path.Combine(_folder, "Jalle.rs"), settings);

            // The pipe uses the profile name and exists before the process starts, so the bot can
            // connect at once; WaitForConnection blocks until it does.
            _pipe = new NamedPipeServerStream(profile, PipeDirection.In);
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "garlaFenBot.exe")}\" --profile {profile} --manager-pipe {profile}")
            { UseShellExecute = false, RedirectStandardOutput = true };
            // Points the bot at this test's server port.
            start.EnvironmentVariables["RSBOT_GAME_PORT"] = server.Port.ToString();
            _process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine so no line is missed; the lock
            // pairs with Output, which reads the builder while the callback appends.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _pipe.WaitForConnection();
            _reader = new StreamReader(_pipe);
        }

        public List<JsonElement> Lines { get; } = new();

        /// <summary>The bot's log so far (its standard output).</summary>
        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        /// <summary>Reads report lines until one meets the condition; false when the pipe ends or 30 s pass first.</summary>
        public bool ReadUntil(Func<JsonElement, bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // Each read waits only for the time left before the deadline, never below zero; the
            // loop ends on timeout or when the pipe ends and ReadLineAsync returns null.
            for (var read = _reader.ReadLineAsync(); read.Wait(Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)) && read.Result is { } line;
                 read = _reader.ReadLineAsync())
            {
                // Clone makes the element independent of its JsonDocument, so it stays usable in
                // Lines.
                Lines.Add(JsonDocument.Parse(line).RootElement.Clone());
                if (condition(Lines[Lines.Count - 1]))
                    return true;
            }
            return false;
        }

        public void Dispose()
        {
            // Killing the process first means it no longer writes to the folder being deleted.
            _process.Kill();
            _pipe.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>Report lines until the bot is in game with a fatigue reading, or fails.</summary>
    private static List<JsonElement> Run(string password)
    {
        using var bot = new Bot(password);
        // && binds tighter than ||, so the fatigue check applies only to status 6 lines.
        bot.ReadUntil(l => l.GetProperty("status").GetInt32() == 11
            || l.GetProperty("status").GetInt32() == 6 && l.GetProperty("fatigue").GetProperty("state").GetString() != "Unknown");
        return bot.Lines;
    }

    [Fact]
    public void LogsInAndReportsInOrder()
    {
        var lines = Run("secret");
        // seq counts from 1 with no gaps; Distinct keeps first-seen order, so the statuses must
        // first appear as 2, 4, 5, 6.
        Assert.Equal(Enumerable.Range(1, lines.Count).Select(i => (long)i), lines.Select(l => l.GetProperty("seq").GetInt64()));
        Assert.Equal(new[] { 2, 4, 5, 6 }, lines.Select(l => l.GetProperty("status").GetInt32()).Distinct());
        var last = lines[lines.Count - 1];
        Assert.Equal(("Jalle", 50000, 760, 800, 540, 600, true), (last.GetProperty("character").GetString(), last.GetProperty("gold").GetInt32(),
            last.GetProperty("hp").GetInt32(), last.GetProperty("hpMax").GetInt32(), last.GetProperty("mp").GetInt32(),
            last.GetProperty("mpMax").GetInt32(), last.GetProperty("clientless").GetBoolean()));
        var fatigue = last.GetProperty("fatigue");
        Assert.Equal(("Green", 1, 3), (fatigue.GetProperty("state").GetString(), fatigue.GetProperty("fullExpHours").GetInt32(),
            fatigue.GetProperty("totalRewardHours").GetInt32()));
        // remainingSeconds plus secondsSpent must equal 3600.
        Assert.Equal(3600 - fatigue.GetProperty("secondsSpent").GetInt32(), fatigue.GetProperty("remainingSeconds").GetInt32());
    }

    [Fact]
    public void WrongPasswordReportsTheRefusal()
    {
        var last = Run("wrong").Last();
        Assert.Equal(11, last.GetProperty("status").GetInt32());
        Assert.Equal("Login refused: Wrong password.", last.GetProperty("error").GetString());
    }

    [Fact]
    public void LogsInAgainAfterALostConnectionAndTracesAgain()
    {
        var server = GameFixture.StartServer();
        lock (server.World) server.World.Script.Clear();
        using var bot = new Bot("secret", "RSBot.Party.Commands.ListenFromMaster=True");
        Assert.True(bot.ReadUntil(l => l.GetProperty("status").GetInt32() == 6));
        server.World.Say("Yuna", 2, "trace");
        GameFixture.Until(() => bot.Output.Contains("Tracing Yuna."), 10000);

        var port = server.Port;
        server.Stop();
        Assert.True(bot.ReadUntil(l => l.GetProperty("status").GetInt32() == 10));
        // The output length at the loss marks where to search later, so the trace must be logged
        // again after reconnecting rather than matching the first one.
        var lost = bot.Output.Length;
        // Restarting on the same port lets the bot, still set to that port, reach it again.
        server.Start(port);
        Assert.True(bot.ReadUntil(l => l.GetProperty("status").GetInt32() == 6));
        GameFixture.Until(() => bot.Output.Substring(lost).Contains("Tracing Yuna."), 10000);
    }

    [Fact]
    public void BlowfishPadsToBlocksAndRoundTrips()
    {
        var blowfish = new Blowfish();
        var data = Encoding.UTF8.GetBytes("[{\"Username\":\"jallé\"}]");
        var encoded = blowfish.Encode(data);
        // The text is 23 UTF-8 bytes, since é takes two, and pads up to 24, three 8-byte blocks;
        // an exact 8 bytes stays 8.
        Assert.Equal(24, encoded.Length);
        Assert.NotEqual(data, encoded.Take(data.Length));
        // Decode returns the padded length, the data followed by zero bytes.
        Assert.Equal(data.Concat(new byte[24 - data.Length]), blowfish.Decode(encoded));
        Assert.Equal(8, blowfish.Encode(new byte[8]).Length);
        // 7 bytes is not a whole block, so Decode rejects it.
        Assert.Throws<ArgumentException>(() => blowfish.Decode(new byte[7]));
    }
}
