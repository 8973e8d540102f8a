/*
 * Runs jallelin.exe as the launcher does (--bridge --bot-root DIR, JSON lines on stdin/stdout) over
 * a bot folder in a temporary directory. Its garlaFenBot.exe is a shell script that notes its
 * arguments and then stays up (or, for profile "quick", exits with code 3 after a second); where a
 * bot's reports are needed, the test itself is the bot's end of the report pipe.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using JalleLin;
using Xunit;

namespace JalleLin.Tests;

public sealed class ManagerTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh folder, because xUnit builds a new instance of the class for every
    /// test and Dispose deletes the folder afterwards.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "jallelin-" + Guid.NewGuid().ToString("N"));

    public ManagerTests()
    {
        Directory.CreateDirectory(root);
        var bot = Path.Combine(root, "garlaFenBot.exe");
        // The script writes its arguments to args.txt in its working directory, which the args.txt
        // check expects to be root. When the second argument, the profile after --profile, is
        // quick, it exits with code 3 after a second. Otherwise exec replaces it with a 300-second
        // sleep, so it stays up until stopped.
        File.WriteAllText(bot, "#!/bin/sh\necho \"$@\" > args.txt\n[ \"$2\" = quick ] && { sleep 1; exit 3; }\nexec sleep 300\n");
        // Waiting here makes the script executable before any Manager launches it; this needs a
        // chmod command on the path.
        Process.Start("chmod", $"+x \"{bot}\"")!.WaitForExit();
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// An account whose name differs from jalle only in case and surrounding spaces is refused as a
    /// duplicate.
    /// </summary>
    [Fact]
    public void AccountActionsAreSavedWithoutPlainPasswordAndBotExitEndsSession()
    {
        string id;
        using (var manager = new Manager(root))
        {
            id = manager.Data("add", new { username = "jalle", password = "Mật khẩu 1", profile = "quick" }).GetProperty("Id").GetString();
            var other = manager.Data("add", new { username = "other", password = "x" }).GetProperty("Id").GetString();
            Assert.False(manager.Send("add", new { username = " JALLE " }).GetProperty("ok").GetBoolean());
            Assert.Equal("Hero", manager.Data("edit", new { id, character = "Hero" }).GetProperty("Character").GetString());
            // Team names come back trimmed, and a name made only of spaces is refused.
            Assert.Equal("Farm", manager.Data("team", new { id, team = " Farm " }).GetProperty("Team").GetString());
            Assert.False(manager.Send("team", new { id, team = "  " }).GetProperty("ok").GetBoolean());
            manager.Data("remove", new { id = other });
        }
        var saved = File.ReadAllText(Path.Combine(root, "User", "jallelin.json"));
        Assert.DoesNotContain("Mật khẩu", saved);
        Assert.DoesNotContain("M\\u1EADt", saved);

        using (var manager = new Manager(root))
        {
            // A second process loads the saved file: one account remains, still with its character
            // and team, and Teams holds Farm.
            var account = Assert.Single(manager.Data("snapshot").GetProperty("Accounts").EnumerateArray());
            Assert.Equal(("Hero", "Farm"), (account.GetProperty("Character").GetString(), account.GetProperty("Team").GetString()));
            Assert.Equal(new[] { "Farm" }, manager.Data("snapshot").GetProperty("Teams").EnumerateArray().Select(x => x.GetString()));

            manager.Data("start", new { id });
            var written = Assert.Single(AccountFileCodec.Read(Path.Combine(root, "User", "quick", "accounts.dat"), "quick"));
            Assert.Equal(("jalle", "Mật khẩu 1", "Hero"), (written.Username, written.Password, written.Character));

            // The quick bot exits with code 3 after about a second. The manager then marks the
            // account Closed and records one session whose end reason includes that code. WaitFor
            // polls because the exit comes later.
            var ended = manager.WaitFor(x => x.GetProperty("Sessions").GetArrayLength() == 1);
            Assert.Equal("Closed", ended.GetProperty("Accounts")[0].GetProperty("Status").GetString());
            var session = ended.GetProperty("Sessions")[0];
            Assert.Equal(id, session.GetProperty("AccountId").GetString());
            Assert.Contains("3", session.GetProperty("EndReason").GetString());
        }
    }

    [Fact]
    public void TeamDialogTakesANewNameWhenNoTeamExistsYet()
    {
        using var dialog = new TeamDialog(new[] { " " });
        // Show makes the controls visible, and Button.PerformClick does nothing for a button that
        // cannot be selected, which includes a hidden one.
        dialog.Show();
        var box = dialog.Controls[0].Controls.OfType<TextBox>().Single();
        Assert.True(box.Enabled);
        // TeamName gives this text trimmed.
        box.Text = " Farm ";
        dialog.Controls[0].Controls.OfType<Button>().Single().PerformClick();
        Assert.Equal("Farm", dialog.TeamName);
    }

    [Fact]
    public void StartFollowsReportsInSequenceAndStopRecordsSession()
    {
        using var manager = new Manager(root);
        var id = manager.Data("add", new { username = "runner", password = "pw", profile = "Main" }).GetProperty("Id").GetString();
        var started = manager.Data("start", new { id });
        var pipeName = started.GetProperty("PipeName").GetString();
        var pid = started.GetProperty("ProcessId").GetInt32();
        Assert.Equal("Starting", started.GetProperty("Status").GetString());

        // The test plays the bot's end of the report pipe, writing one JSON report per line.
        using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
        {
            pipe.Connect(10000);
            // No byte-order mark is written, so the first report line starts with its opening
            // brace.
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            writer.WriteLine("{\"seq\":1,\"status\":2}");
            writer.WriteLine("{\"seq\":3,\"status\":6,\"character\":\"Jalle\",\"gold\":12345,\"hp\":380,\"hpMax\":400,\"mp\":200,\"mpMax\":250," +
                "\"fatigue\":{\"state\":\"Green\",\"remainingSeconds\":3500,\"secondsSpent\":100,\"fullExpHours\":1,\"totalRewardHours\":3},\"clientless\":true,\"error\":\"\"}");
            // Sequence 2 arrives after 3, so it is ignored: gold stays 12345 and LastError stays
            // empty instead of becoming late.
            writer.WriteLine("{\"seq\":2,\"status\":11,\"gold\":1,\"error\":\"late\"}");
            // A line that is not JSON is skipped without ending the pipe, since report 4 is still
            // applied after it.
            writer.WriteLine("not a report");
            // Report 4 carries only hp, so it moves current health to 390 and leaves every other
            // field as report 3 set it.
            writer.WriteLine("{\"seq\":4,\"hp\":390}");
            var account = manager.WaitFor(x => x.GetProperty("Accounts")[0].GetProperty("LastSequence").GetInt64() == 4).GetProperty("Accounts")[0];
            Assert.Equal("InGame", account.GetProperty("Status").GetString());
            Assert.Equal(12345, account.GetProperty("CurrentGold").GetInt64());
            Assert.Equal((390, 400, 200, 250), (account.GetProperty("CurrentHealth").GetInt32(), account.GetProperty("MaximumHealth").GetInt32(),
                account.GetProperty("CurrentMana").GetInt32(), account.GetProperty("MaximumMana").GetInt32()));
            Assert.Equal(("Green", 3500, 1, 3), (account.GetProperty("FatigueState").GetString(), account.GetProperty("FatigueRemainingSeconds").GetInt32(),
                account.GetProperty("FatigueFullExpHours").GetInt32(), account.GetProperty("FatigueTotalRewardHours").GetInt32()));
            Assert.True(account.GetProperty("Clientless").GetBoolean());
            Assert.Equal("", account.GetProperty("LastError").GetString());
        }
        // The script ran in root with these arguments, and the pipe name matches the one that
        // start returned.
        Assert.Equal($"--profile Main --manager-pipe {pipeName}", File.ReadAllText(Path.Combine(root, "args.txt")).Trim());

        var stopped = manager.Data("stop", new { id });
        // Stopping ends the process and clears its id to 0; GetProcessById throws
        // ArgumentException when no process has that id.
        Assert.Equal(("Stopped", 0), (stopped.GetProperty("Status").GetString(), stopped.GetProperty("ProcessId").GetInt32()));
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        var session = Assert.Single(manager.Data("snapshot").GetProperty("Sessions").EnumerateArray());
        Assert.Equal(("Jalle", 12345), (session.GetProperty("Character").GetString(), session.GetProperty("CurrentGold").GetInt64()));
        Assert.NotEqual(JsonValueKind.Null, session.GetProperty("EndedUtc").ValueKind);
        // A second stop is refused, because the account no longer runs.
        Assert.False(manager.Send("stop", new { id }).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void ImportTakesEachProfileWithAnAccountFileOnce()
    {
        // Only P1 and P3 have an accounts.dat, and P2 is an empty folder, so two accounts are
        // found.
        AccountFileCodec.Write(Path.Combine(root, "User", "P1", "accounts.dat"), new ManagedAccount { Username = "one", Password = "a", Character = "C1" });
        AccountFileCodec.Write(Path.Combine(root, "User", "P3", "accounts.dat"), new ManagedAccount { Username = "three", Password = "b" });
        Directory.CreateDirectory(Path.Combine(root, "User", "P2"));
        using var manager = new Manager(root);

        Assert.Equal(2, manager.Data("import").GetProperty("Imported").GetInt32());
        // A second import adds nothing, because profiles already imported are skipped.
        Assert.Equal(0, manager.Data("import").GetProperty("Imported").GetInt32());
        var accounts = manager.Data("snapshot").GetProperty("Accounts").EnumerateArray()
            .Select(x => (x.GetProperty("Username").GetString(), x.GetProperty("Profile").GetString(), x.GetProperty("Character").GetString()));
        Assert.Equal(new[] { ("one", "P1", "C1"), ("three", "P3", "") }, accounts);
    }

    [Fact]
    public void BridgeRefusesOversizedLineBadJsonAndUnknownAction()
    {
        using var manager = new Manager(root);
        // Each line is paired with the reply id it must get. The line padded past 16,400
        // characters and the cut-off JSON both get id 0, even though the first names 7. The
        // unknown action launch gets its id 9 echoed back.
        foreach (var (line, id) in new[] { ("{\"id\":7,\"action\":\"snapshot\",\"pad\":\"" + new string('x', 16_400) + "\"}", 0), ("{\"id\":8,", 0), ("{\"id\":9,\"action\":\"launch\"}", 9) })
        {
            var reply = manager.Raw(line);
            Assert.Equal((id, false), (reply.GetProperty("id").GetInt32(), reply.GetProperty("ok").GetBoolean()));
        }
        Assert.True(manager.Send("snapshot").GetProperty("ok").GetBoolean());
    }

    /// <summary>One jallelin.exe run by the launcher's rules; closing its input closes it.</summary>
    private sealed class Manager : IDisposable
    {
        private readonly Process process;
        private readonly StreamWriter input;
        /// <summary>
        /// This counts the requests made through Send; lines passed to Raw carry their own ids.
        /// </summary>
        private int id;

        public Manager(string botRoot)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jallelin.exe");
            // The Mono.Runtime type exists only under Mono, where the exe is run through the mono
            // command instead of directly.
            var mono = Type.GetType("Mono.Runtime") != null;
            process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, $"{(mono ? $"\"{exe}\" " : "")}--bridge --bot-root \"{botRoot}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            })!;
            // The writer has no byte-order mark and uses AutoFlush, so each request reaches the
            // process at once. Without the flush, Raw would wait for the reply to a line that is
            // still buffered.
            input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public JsonElement Raw(string line)
        {
            input.WriteLine(line);
            // One reply line is read for each request line; a null means the process has closed
            // its output.
            var reply = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("jallelin.exe ended");
            return JsonDocument.Parse(reply).RootElement;
        }

        public JsonElement Send(string action, object data = null)
            => Raw(JsonSerializer.Serialize(new { id = ++id, action, data }));

        public JsonElement Data(string action, object data = null)
        {
            var reply = Send(action, data);
            Assert.True(reply.GetProperty("ok").GetBoolean(), action + ": " + reply);
            return reply.GetProperty("data");
        }

        public JsonElement WaitFor(Func<JsonElement, bool> done)
        {
            // This polls a fresh snapshot every 100 ms for up to 30 seconds, and each poll is a
            // Send, so it advances the request id.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(100))
            {
                var snapshot = Data("snapshot");
                if (done(snapshot)) return snapshot;
            }
            throw new TimeoutException("The manager never reached the awaited state.");
        }

        public void Dispose()
        {
            // Closing the input first lets the process see the end of its input and exit by
            // itself. It is killed only if it has not exited within 30 seconds.
            input.Dispose();
            if (!process.WaitForExit(30000)) process.Kill();
            process.Dispose();
        }
    }
}
