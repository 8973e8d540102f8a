/*
 * The bot's main window: one tab per plugin view, the log, and a status line with the connection
 * and the character. Closing it writes the character's settings.
 */
using RSBot.Core;
using RSBot.Core.Network;
using RSBot.Core.Network.Handler.Agent.Character;

namespace garlaFenBot;

internal sealed class MainForm : Form
{
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly ListBox _log = new() { Dock = DockStyle.Bottom, Height = 110, IntegralHeight = false };
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 500 };

    public MainForm()
    {
        Text = $"garlaFen bot - {Kernel.Profile}";
        ClientSize = new Size(900, 680);
        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(_status);
        Controls.Add(_tabs);
        Controls.Add(_log);
        Controls.Add(statusStrip);

        Log.Written += (level, message) =>
        {
            if (level != "Debug" && IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(() =>
                {
                    _log.Items.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
                    _log.TopIndex = _log.Items.Count - 1;
                }));
        };
        // Views set settings without writing them; they are written when the window closes.
        FormClosing += (_, _) => PlayerConfig.Save();
        _timer.Tick += (_, _) => _status.Text = StatusText();
        _timer.Start();
    }

    public void AddTab(string title, Control view)
    {
        var page = new TabPage(title);
        view.Dock = DockStyle.Fill;
        page.Controls.Add(view);
        _tabs.TabPages.Add(page);
    }

    private static string StatusText()
    {
        var player = Game.Player;
        if (!GameConnection.Connected)
            return AgentLogin.Refusal != null ? "Login refused: " + AgentLogin.Refusal : $"Not connected ({Kernel.GameHost}:{Kernel.GamePort})";
        if (!Game.Ready || player == null)
            return AgentLogin.Refusal != null ? "Login refused: " + AgentLogin.Refusal : $"Connected to {Kernel.GameHost}:{Kernel.GamePort}, logging in...";
        return $"Connected to {Kernel.GameHost}:{Kernel.GamePort} | {player.Name} lv.{player.Level} in game | Gold {player.Gold:N0} | " +
               $"HP {player.Health}/{player.MaximumHealth} MP {player.Mana}/{player.MaximumMana} | Fatigue {Game.Fatigue.GetSnapshot().State}";
    }
}
