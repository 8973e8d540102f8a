/*
 * The manager's window, and the one place that joins the manager's parts. It shows the accounts
 * in a ManagerGrid (the ManagerWatermark while there is none), with ManagerButtons and a right-click
 * menu styled by ManagerTheme, and takes the same actions from the window and from the bridge: add
 * and edit (AccountDialog), remove, assign a team (TeamDialog), import the accounts of the bot's profiles
 * and write one back (AccountFileCodec), start and stop garlaFenBot.exe per account. A started bot
 * gets a named pipe on which it writes one JSON report line per change (seq, status, character,
 * gold, hp/hpMax, mp/mpMax, fatigue, clientless, error); lines are followed until the bot exits,
 * and each session's end is kept as a SessionRecord. Accounts and sessions are saved as JSON in
 * the bot folder's User folder, passwords only as ProtectedPassword (Dpapi).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalleLin;

internal sealed class ManagerForm : Form
{
    private const int KeptSessions = 200;
    private readonly string botRoot;
    private readonly string storePath;
    private readonly List<ManagedAccount> accounts = [];
    private readonly List<SessionRecord> sessions = [];
    private readonly Dictionary<string, BotRun> runs = [];
    private readonly ManagerGrid grid = new();
    private readonly ManagerWatermark watermark = new() { Dock = DockStyle.Fill };
    private readonly List<(ToolStripItem Item, ManagerButton Button, Func<ManagedAccount, bool> Enabled)> actions = [];

    public ManagerForm(string botRoot, bool bridge)
    {
        this.botRoot = botRoot;
        storePath = Path.Combine(botRoot, "User", "jallelin.json");
        Text = bridge ? "jalleLin (launcher)" : "jalleLin";
        Size = new Size(1180, 560);
        MinimumSize = new Size(760, 360);
        StartPosition = FormStartPosition.CenterScreen;

        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false;
        grid.MultiSelect = grid.RowHeadersVisible = grid.EnableHeadersVisualStyles = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.BorderStyle = BorderStyle.None;
        grid.BackgroundColor = ManagerTheme.Window;
        grid.GridColor = ManagerTheme.BorderMuted;
        grid.DefaultCellStyle.BackColor = ManagerTheme.Surface;
        grid.AlternatingRowsDefaultCellStyle.BackColor = ManagerTheme.SurfaceAlt;
        grid.DefaultCellStyle.ForeColor = ManagerTheme.Text;
        grid.DefaultCellStyle.SelectionBackColor = ManagerTheme.Selection;
        grid.DefaultCellStyle.SelectionForeColor = ManagerTheme.SelectionText;
        grid.ColumnHeadersDefaultCellStyle.BackColor = ManagerTheme.Header;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = ManagerTheme.AccentText;
        foreach (var header in new[] { "Tài khoản", "Nhân vật", "Nhóm", "Hồ sơ", "Trạng thái", "Vàng", "HP / MP", "Mệt mỏi", "Lỗi gần nhất" })
            grid.Columns.Add(header, header);
        grid.SelectionChanged += (_, _) => UpdateActions();
        grid.CellDoubleClick += (_, _) => Guard(EditSelected);

        // The same actions are on the buttons and on the grid's right-click menu.
        var menu = new ContextMenuStrip();
        grid.ContextMenuStrip = menu;
        grid.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0) grid.CurrentCell = grid.Rows[e.RowIndex].Cells[0];
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        void AddAction(string text, Action run, Func<ManagedAccount, bool> enabled)
        {
            var button = new ManagerButton { Text = text, AutoSize = true, MinimumSize = new Size(96, 30) };
            button.Click += (_, _) => Guard(run);
            buttons.Controls.Add(button);
            actions.Add((menu.Items.Add(text, null, (_, _) => Guard(run)), button, enabled));
        }
        AddAction("Thêm", AddWithDialog, _ => true);
        AddAction("Sửa", EditSelected, a => a != null);
        AddAction("Xóa", RemoveSelected, a => a != null && !runs.ContainsKey(a.Id));
        AddAction("Gán nhóm", TeamSelected, a => a != null);
        AddAction("Nhập từ bot", () => MessageBox.Show(this, $"Đã nhập {Import()} tài khoản.", "jalleLin"), _ => true);
        menu.Items.Add(new ToolStripSeparator());
        AddAction("Chạy bot", () => Start(SelectedAccount()?.Id), a => a != null && !runs.ContainsKey(a.Id));
        AddAction("Dừng bot", () => Stop(SelectedAccount()?.Id), a => a != null && runs.ContainsKey(a.Id));
        ManagerTheme.ApplyMenu(menu);

        // Docking takes the last added first: the buttons on top, then the grid or the watermark.
        Controls.Add(grid);
        Controls.Add(watermark);
        Controls.Add(buttons);
        ManagerTheme.ApplyDialog(this);
        buttons.BackColor = ManagerTheme.Footer;
        LoadStore();
        RefreshGrid();
    }

    /// <summary>The account file that garlaFenBot.exe reads at its start for profile P.</summary>
    private string AccountFilePath(string profile) => Path.Combine(botRoot, "User", profile, "accounts.dat");

    /// <summary>The profile a bot runs with: the account's own, else one named after its login.</summary>
    private static string ProfileOf(ManagedAccount account)
        => string.IsNullOrWhiteSpace(account.Profile) ? account.Username : account.Profile;

    public object BridgeSnapshot() => new
    {
        Accounts = accounts.Select(View).ToList(),
        Teams = Teams(),
        Sessions = sessions.Skip(Math.Max(0, sessions.Count - 20)).ToList()
    };

    /// <summary>Takes an action by name with its data; an unknown action or a refused one throws,
    /// which the bridge turns into its error reply.</summary>
    public object BridgeCommand(string action, JsonElement data)
    {
        string Field(string name) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out var value)
            && value.ValueKind != JsonValueKind.Null ? value.GetString() : null;
        return action switch
        {
            "add" => View(Add(Field("username"), Field("password"), Field("character"), Field("profile"))),
            "edit" => View(Edit(Field("id"), Field("username"), Field("password"), Field("character"), Field("profile"))),
            "remove" => View(Remove(Field("id"))),
            "team" => View(AssignTeam(Field("id"), Field("team"))),
            "import" => new { Imported = Import() },
            "start" => View(Start(Field("id"))),
            "stop" => View(Stop(Field("id"))),
            _ => throw new ArgumentException("Không có thao tác " + action)
        };
    }

    private ManagedAccount Add(string username, string password, string character, string profile)
    {
        var account = new ManagedAccount { Password = password ?? "", Character = character?.Trim() ?? "" };
        account.Username = CheckUsername(username, account);
        account.Profile = CheckProfile(profile ?? account.Username);
        accounts.Add(account);
        Changed();
        return account;
    }

    /// <summary>Changes the fields given; a null one stays as it is.</summary>
    private ManagedAccount Edit(string id, string username, string password, string character, string profile)
    {
        var account = Find(id);
        if (username != null) account.Username = CheckUsername(username, account);
        if (profile != null) account.Profile = CheckProfile(profile);
        if (character != null) account.Character = character.Trim();
        if (password != null)
        {
            account.Password = password;
            // ProtectSecret keeps the old protected value for an empty password, so drop it here.
            if (password.Length == 0) account.ProtectedPassword = "";
        }
        Changed();
        return account;
    }

    private ManagedAccount Remove(string id)
    {
        var account = Find(id);
        if (runs.ContainsKey(account.Id)) throw new InvalidOperationException("Dừng bot trước khi xóa tài khoản.");
        accounts.Remove(account);
        Changed();
        return account;
    }

    /// <summary>Refuses a blank name as TeamDialog does.</summary>
    private ManagedAccount AssignTeam(string id, string team)
    {
        var account = Find(id);
        if (string.IsNullOrWhiteSpace(team)) throw new ArgumentException("Nhập tên nhóm.");
        account.Team = team.Trim();
        Changed();
        return account;
    }

    /// <summary>Adds the accounts of every profile folder under User whose login is not managed
    /// yet, each keeping its profile; a profile without an account file adds none.</summary>
    private int Import()
    {
        var user = Path.Combine(botRoot, "User");
        var imported = 0;
        foreach (var folder in (Directory.Exists(user) ? Directory.GetDirectories(user) : []).OrderBy(x => x, StringComparer.Ordinal))
        {
            var profile = Path.GetFileName(folder);
            foreach (var account in AccountFileCodec.Read(AccountFilePath(profile), profile))
            {
                if (accounts.Any(x => x.Username.Equals(account.Username, StringComparison.OrdinalIgnoreCase))) continue;
                account.Profile = profile;
                accounts.Add(account);
                imported++;
            }
        }
        if (imported > 0) Changed();
        return imported;
    }

    /// <summary>Writes the account into its profile's file and starts the bot on that profile with
    /// a new pipe for its reports; the pipe exists before the bot starts.</summary>
    private ManagedAccount Start(string id)
    {
        var account = Find(id);
        if (runs.ContainsKey(account.Id)) throw new InvalidOperationException("Bot của tài khoản này đang chạy.");
        var bot = Path.Combine(botRoot, "garlaFenBot.exe");
        if (!File.Exists(bot)) throw new FileNotFoundException("Không tìm thấy garlaFenBot.exe.", bot);
        var profile = ProfileOf(account);
        AccountFileCodec.Write(AccountFilePath(profile), account);
        var session = new SessionRecord
        {
            SessionId = Guid.NewGuid().ToString("N"),
            AccountId = account.Id,
            Character = account.Character,
            StartedUtc = DateTime.UtcNow
        };
        var pipeName = "jallelin-" + session.SessionId;
        var run = new BotRun(session, new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous));
        try
        {
            // The bot's output is drained so that it stays off the bridge's standard output.
            run.Process = Process.Start(new ProcessStartInfo(bot, $"--profile \"{profile}\" --manager-pipe {pipeName}")
            {
                UseShellExecute = false,
                WorkingDirectory = botRoot,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            })!;
            run.Process.BeginOutputReadLine();
            run.Process.BeginErrorReadLine();
        }
        catch
        {
            run.Pipe.Dispose();
            throw;
        }
        runs[account.Id] = run;
        account.PipeName = pipeName;
        account.SessionId = session.SessionId;
        account.ProcessId = run.Process.Id;
        account.LastSequence = 0;
        account.Status = ManagerStatus.Starting;
        account.LastError = "";
        account.SessionStartedUtc = account.LastUpdateUtc = session.StartedUtc;
        // Each bot holds two waiting threads of its own rather than two of the shared pool.
        Task.Factory.StartNew(() => Follow(account, run), TaskCreationOptions.LongRunning);
        Changed();
        return account;
    }

    private ManagedAccount Stop(string id)
    {
        var account = Find(id);
        if (!runs.TryGetValue(account.Id, out var run)) throw new InvalidOperationException("Bot của tài khoản này không chạy.");
        StopRun(account, run, "Dừng bởi Manager");
        return account;
    }

    private void StopRun(ManagedAccount account, BotRun run, string reason)
    {
        run.StopRequested = true;
        try
        {
            if (!run.Process.HasExited) run.Process.Kill();
            run.Process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
            // It had exited already.
        }
        End(account, run, reason);
    }

    /// <summary>Runs on a worker: reads the bot's report lines until the bot closes the pipe, then
    /// waits for its exit and ends the session. A bot that exits without connecting ends it too.</summary>
    private void Follow(ManagedAccount account, BotRun run)
    {
        var exit = Task.Factory.StartNew(run.Process.WaitForExit, TaskCreationOptions.LongRunning);
        var connect = run.Pipe.WaitForConnectionAsync();
        try
        {
            Task.WaitAny(connect, exit);
            // A bot that connected just before exiting may not have been accepted yet.
            connect.Wait(exit.IsCompleted ? 1000 : -1);
            using var reader = new StreamReader(run.Pipe, new UTF8Encoding(false));
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                var report = line;
                Post(() => Report(account, run, report));
            }
        }
        catch (Exception)
        {
            // Never connected, or the pipe broke: the bot's exit below ends the session.
        }
        exit.Wait();
        Post(() => End(account, run, run.StopRequested ? "Dừng bởi Manager" : $"Bot đã thoát (mã {run.Process.ExitCode})"));
    }

    private void Post(Action action)
    {
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { /* The window is gone; so are its sessions. */ }
    }

    /// <summary>Applies one report line of the running session; a line of an ended session, one
    /// whose seq is not past the last applied, or one that is not a report is ignored.</summary>
    private void Report(ManagedAccount account, BotRun run, string line)
    {
        if (!runs.TryGetValue(account.Id, out var current) || current != run) return;
        try
        {
            using var document = JsonDocument.Parse(line);
            var report = document.RootElement;
            bool Has(JsonElement parent, string name, out JsonElement value)
                => parent.TryGetProperty(name, out value) && value.ValueKind != JsonValueKind.Null;
            var seq = report.GetProperty("seq").GetInt64();
            if (seq <= account.LastSequence) return;
            account.LastSequence = seq;
            if (Has(report, "status", out var status) && Enum.IsDefined(typeof(ManagerStatus), status.GetInt32()))
                account.Status = (ManagerStatus)status.GetInt32();
            if (Has(report, "character", out var character) && character.GetString() is { Length: > 0 } name)
                account.Character = run.Session.Character = name;
            if (Has(report, "gold", out var gold)) account.CurrentGold = gold.GetInt64();
            if (Has(report, "hp", out var hp)) account.CurrentHealth = hp.GetInt32();
            if (Has(report, "hpMax", out var hpMax)) account.MaximumHealth = hpMax.GetInt32();
            if (Has(report, "mp", out var mp)) account.CurrentMana = mp.GetInt32();
            if (Has(report, "mpMax", out var mpMax)) account.MaximumMana = mpMax.GetInt32();
            if (Has(report, "clientless", out var clientless)) account.Clientless = clientless.GetBoolean();
            if (Has(report, "error", out var error) && error.GetString() is { Length: > 0 } text) account.LastError = text;
            if (Has(report, "fatigue", out var fatigue))
            {
                if (Has(fatigue, "state", out var state)) account.FatigueState = state.GetString();
                if (Has(fatigue, "remainingSeconds", out var remaining)) account.FatigueRemainingSeconds = remaining.GetInt32();
                if (Has(fatigue, "fullExpHours", out var full)) account.FatigueFullExpHours = full.GetInt32();
                if (Has(fatigue, "totalRewardHours", out var reward)) account.FatigueTotalRewardHours = reward.GetInt32();
            }
            account.LastUpdateUtc = DateTime.UtcNow;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            return;
        }
        RefreshGrid();
    }

    /// <summary>Ends a session once (the stop and the bot's exit may both ask) and records it.</summary>
    private void End(ManagedAccount account, BotRun run, string reason)
    {
        if (!runs.TryGetValue(account.Id, out var current) || current != run) return;
        runs.Remove(account.Id);
        run.Pipe.Dispose();
        var session = run.Session;
        session.EndedUtc = DateTime.UtcNow;
        session.CurrentGold = account.CurrentGold;
        session.BotRunSeconds = (long)(session.EndedUtc.Value - session.StartedUtc).TotalSeconds;
        session.EndReason = reason;
        sessions.Add(session);
        if (sessions.Count > KeptSessions) sessions.RemoveRange(0, sessions.Count - KeptSessions);
        account.BotRunSeconds += session.BotRunSeconds;
        account.Status = run.StopRequested ? ManagerStatus.Stopped : account.Status == ManagerStatus.Error ? ManagerStatus.Error : ManagerStatus.Closed;
        account.PipeName = account.SessionId = "";
        account.ProcessId = 0;
        Changed();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (e.Cancel) return;
        // The bots' pipes end with the manager, so it stops them and records their sessions.
        foreach (var pair in runs.ToList())
            StopRun(accounts.First(x => x.Id == pair.Key), pair.Value, "Manager đóng");
        SaveStore();
    }

    private void LoadStore()
    {
        if (!File.Exists(storePath)) return;
        var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(storePath)) ?? new Store();
        foreach (var account in store.Accounts)
        {
            account.RestoreSecret();
            // No bot of an earlier run is followed any more.
            if (account.Status is > ManagerStatus.Waiting and < ManagerStatus.Stopped) account.Status = ManagerStatus.Closed;
        }
        accounts.AddRange(store.Accounts);
        sessions.AddRange(store.Sessions);
    }

    private void SaveStore()
    {
        foreach (var account in accounts) account.ProtectSecret();
        Directory.CreateDirectory(Path.GetDirectoryName(storePath)!);
        File.WriteAllText(storePath, JsonSerializer.Serialize(new Store { Accounts = accounts, Sessions = sessions },
            new JsonSerializerOptions { WriteIndented = true }));
    }

    private void Changed()
    {
        SaveStore();
        RefreshGrid();
    }

    private void RefreshGrid()
    {
        var selected = SelectedAccount()?.Id;
        grid.Rows.Clear();
        foreach (var account in accounts)
        {
            var row = grid.Rows[grid.Rows.Add(account.Username, account.Character, account.Team, ProfileOf(account),
                account.Status, account.CurrentGold.ToString("N0"),
                $"{account.CurrentHealth}/{account.MaximumHealth} · {account.CurrentMana}/{account.MaximumMana}",
                $"{account.FatigueState} {account.FatigueRemainingSeconds / 3600}:{account.FatigueRemainingSeconds / 60 % 60:00}",
                account.LastError)];
            row.Tag = account.Id;
            var (back, fore) = account.Status switch
            {
                ManagerStatus.InGame or ManagerStatus.Training => (ManagerTheme.SuccessBackground, ManagerTheme.SuccessText),
                ManagerStatus.Error or ManagerStatus.Disconnected => (ManagerTheme.ErrorBackground, ManagerTheme.ErrorText),
                > ManagerStatus.Waiting and < ManagerStatus.InGame => (ManagerTheme.WarningBackground, ManagerTheme.WarningText),
                _ => (Color.Empty, ManagerTheme.TextMuted)
            };
            row.Cells[4].Style.BackColor = back;
            row.Cells[4].Style.ForeColor = fore;
            if (account.Id == selected) grid.CurrentCell = row.Cells[0];
        }
        grid.Visible = accounts.Count > 0;
        watermark.Visible = !grid.Visible;
        UpdateActions();
    }

    private void UpdateActions()
    {
        var account = SelectedAccount();
        foreach (var (item, button, enabled) in actions)
            item.Enabled = button.Enabled = enabled(account);
    }

    private ManagedAccount SelectedAccount()
        => grid.CurrentRow?.Tag is string id ? accounts.FirstOrDefault(x => x.Id == id) : null;

    private ManagedAccount Find(string id)
        => accounts.FirstOrDefault(x => x.Id == id) ?? throw new ArgumentException("Không có tài khoản này.");

    private List<string> Teams() => accounts.Select(x => x.Team).Where(x => !string.IsNullOrWhiteSpace(x))
        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();

    private string CheckUsername(string username, ManagedAccount account)
    {
        var name = username?.Trim();
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("Nhập tài khoản.");
        if (accounts.Any(x => x != account && x.Username.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Tài khoản này đã có.");
        return name;
    }

    /// <summary>A profile is one folder name under User, so it may not leave that folder.</summary>
    private static string CheckProfile(string profile)
    {
        var name = profile.Trim();
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(['"', '/', '\\']) >= 0 ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Tên hồ sơ không hợp lệ.");
        return name;
    }

    private void AddWithDialog()
    {
        using var dialog = new AccountDialog();
        if (dialog.ShowDialog(this) == DialogResult.OK) Add(dialog.Username, dialog.Password, dialog.Character, null);
    }

    private void EditSelected()
    {
        var account = SelectedAccount();
        if (account == null) return;
        using var dialog = new AccountDialog(account.Username, account.Password, account.Character);
        if (dialog.ShowDialog(this) == DialogResult.OK) Edit(account.Id, dialog.Username, dialog.Password, dialog.Character, null);
    }

    private void RemoveSelected()
    {
        var account = SelectedAccount();
        if (account != null && MessageBox.Show(this, $"Xóa tài khoản {account.Username}?", "jalleLin", MessageBoxButtons.YesNo) == DialogResult.Yes)
            Remove(account.Id);
    }

    private void TeamSelected()
    {
        var account = SelectedAccount();
        if (account == null) return;
        using var dialog = new TeamDialog(Teams());
        if (dialog.ShowDialog(this) == DialogResult.OK) AssignTeam(account.Id, dialog.TeamName);
    }

    /// <summary>Shows a refused window action to the user instead of ending the program.</summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, e.Message, "jalleLin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static object View(ManagedAccount a) => new
    {
        a.Id, a.Username, a.Server, a.Character, a.Characters, a.SourceProfile, Profile = ProfileOf(a), a.Team, a.Mode,
        Status = a.Status.ToString(), a.CurrentGold, a.CurrentHealth, a.MaximumHealth, a.CurrentMana, a.MaximumMana,
        a.FatigueState, a.FatigueRemainingSeconds, a.FatigueFullExpHours, a.FatigueTotalRewardHours, a.Clientless,
        a.LastError, a.PipeName, a.SessionId, a.ProcessId, a.LastSequence, a.SessionStartedUtc, a.LastUpdateUtc, a.BotRunSeconds
    };

    private sealed class BotRun(SessionRecord session, NamedPipeServerStream pipe)
    {
        public SessionRecord Session { get; } = session;
        public NamedPipeServerStream Pipe { get; } = pipe;
        public Process Process { get; set; }
        public bool StopRequested { get; set; }
    }

    private sealed class Store
    {
        public List<ManagedAccount> Accounts { get; set; } = [];
        public List<SessionRecord> Sessions { get; set; } = [];
    }
}
