/*
 * Builds a three-tab panel for the game's own trace. The first tab picks a player in sight, starts
 * and stops the trace, and holds the bot-following options. The second holds attack, berserk,
 * revive and teleport options, and the third holds the chat-command leader list and command help.
 * Every change handler writes straight to GameTrace or PlayerConfig unless _loading is set, and
 * OnLoadCharacter sets that flag while it copies saved values back into the controls on the UI
 * thread. A 500 ms timer polls GameTrace, FollowLink and SkillManager to refresh the status labels
 * and the Stop button. BuildOptions must run before BuildCommands, because BuildCommands appends
 * to the _traceOptions array that BuildOptions creates.
 */
using RSBot.Core;
using RSBot.Core.Components;
using RSBot.Core.Event;
using RSBot.Core.Objects;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DockStyle = System.Windows.Forms.DockStyle;

namespace RSBot.Protection.Views;

/// <summary>
///     "Trace" tab: lets the player use the game's own trace system from the bot. Commands are taken from
///     whispers and the party chat (the same ones the Parties tab handles).
/// </summary>
[ToolboxItem(false)]
public class TraceMain : SDUI.Controls.DoubleBufferedControl
{
    /// <summary>
    /// Left inset for the left-hand column; wrap widths are worked out from it, e.g. 18 + 352 = 370
    /// stays just short of RightColumn.
    /// </summary>
    private const int EdgeMargin = 18;
    private readonly SDUI.Controls.ComboBox _comboPlayer;
    private readonly SDUI.Controls.Label _labelState;
    private readonly SDUI.Controls.Label _labelPosition;
    private readonly SDUI.Controls.Button _btnStop;
    private readonly SDUI.Controls.CheckBox _checkAutoRetrace;
    private readonly SDUI.Controls.NumUpDown _numDistance;
    private readonly System.Windows.Forms.Timer _timer;

    /// <summary>
    /// X position of the second column on every tab.
    /// </summary>
    private const int RightColumn = 380;
    /// <summary>
    /// PlayerConfig key for the "Follow with the bot" checkbox; OnLoadCharacter reads it with a
    /// default of false.
    /// </summary>
    private const string WithBotKey = "RSBot.Trace.WithBot";
    private readonly SDUI.Controls.CheckBox _checkWithBot;
    /// <summary>
    /// Each entry pairs a checkbox with a key suffix that gets "RSBot.Training.Follow." put in
    /// front of it, and with the default used both at construction and when the key is missing.
    /// </summary>
    private readonly (SDUI.Controls.CheckBox Check, string Key, bool Default)[] _followOptions;
    private readonly SDUI.Controls.NumUpDown _numFollowDistance;
    /// <summary>
    /// Not readonly because BuildOptions assigns it after the field initializers have run; its
    /// index is stored as the attack mode.
    /// </summary>
    private SDUI.Controls.ComboBox _comboAttackMode;
    /// <summary>
    /// BuildOptions sets six entries with full keys, and BuildCommands then appends two listen
    /// options, so OnLoadCharacter reloads all eight.
    /// </summary>
    private (SDUI.Controls.CheckBox Check, string Key, bool Default)[] _traceOptions;

    private SDUI.Controls.Label _labelResSkill;
    private SDUI.Controls.Label _labelResState;
    private SDUI.Controls.ListView _listLeaders;

    /// <summary>
    /// True only inside OnLoadCharacter's UI callback; handlers check it so that loading saved
    /// values does not write them straight back.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Whether the previous timer tick had a target; this lets UpdateState show "Trace stopped"
    /// once, on the first tick after the target disappears.
    /// </summary>
    private bool _wasTracing;

    public TraceMain()
    {
        Name = "TraceMain";
        Size = new Size(750, 501);
        BackColor = Color.White;

        var box = new SDUI.Controls.GroupBox
        {
            Name = "groupBoxTrace",
            Text = "Trace",
            Padding = new Padding(4, 12, 4, 4),
            Radius = 10,
            ShadowDepth = 4,
            Location = new Point(8, 8),
            Size = new Size(734, 380)
        };

        // y is a running vertical cursor for the left column; each row adds a fixed step.
        var y = 36;
        var labelPlayer = Label("labelTracePlayer", "Player:", EdgeMargin, y + 4);
        _comboPlayer = new SDUI.Controls.ComboBox
        {
            Name = "comboTracePlayer",
            DrawMode = DrawMode.OwnerDrawVariable,
            DropDownStyle = ComboBoxStyle.DropDownList,
            ItemHeight = 17,
            Radius = 5,
            ShadowDepth = 4f,
            Width = 220,
            Location = new Point(110, y)
        };
        var refresh = Button("btnTraceRefresh", "Refresh", 340, y, 100, FillPlayers);
        // Keeps the combo right of a translated label but never left of 110, and moves Refresh
        // along with it; e.g. a label ending at 130 puts the combo at 138 and Refresh at 138 + 220
        // + 8 = 366.
        labelPlayer.SizeChanged += (_, _) =>
        {
            _comboPlayer.Left = Math.Max(110, labelPlayer.Right + 8);
            refresh.Left = _comboPlayer.Right + 8;
        };

        y += 44;
        // Remembered so the right column starts level with the Start/Stop row.
        var yButtons = y;
        var btnStart = Button("btnTraceStart", "Start trace", EdgeMargin, y, 130, StartTrace);
        _btnStop = Button("btnTraceStop", "Stop trace", 156, y, 130, StopTrace);
        // Starts disabled; UpdateState enables it once a trace or follow target exists.
        _btnStop.Enabled = false;

        y += 44;
        _labelState = Label("labelTraceState", string.Empty, EdgeMargin, y);
        // A maximum width with height 0 lets the auto-sized label wrap downwards within the left
        // column instead of running under the right column.
        _labelState.MaximumSize = new Size(352, 0);
        y += 42;
        _labelPosition = Label("labelTracePosition", string.Empty, EdgeMargin, y);
        _labelPosition.MaximumSize = new Size(352, 0);

        y += 42;
        _checkAutoRetrace = new SDUI.Controls.CheckBox
        {
            Name = "checkTraceAutoRetrace",
            Text = "Trace again when it breaks off",
            AutoSize = true,
            BackColor = Color.Transparent,
            Depth = 0,
            Ripple = true,
            Location = new Point(EdgeMargin, y),
            Checked = true
        };
        // Writes straight to GameTrace rather than PlayerConfig, and OnLoadCharacter reads it back
        // from GameTrace.
        _checkAutoRetrace.CheckedChanged += (_, _) =>
        {
            if (!_loading)
                GameTrace.AutoRetrace = _checkAutoRetrace.Checked;
        };

        y += 36;
        var labelDistance = Label("labelTraceDistance", "Further than:", EdgeMargin, y + 6);
        // The range is 5–50 m with 15 as the default; the value is truncated to int before it goes
        // to GameTrace.RetraceDistance.
        _numDistance = new SDUI.Controls.NumUpDown
        {
            Name = "numTraceDistance",
            Minimum = 5,
            Maximum = 50,
            Value = 15,
            Size = new Size(70, 31),
            Location = new Point(150, y)
        };
        _numDistance.ValueChanged += (_, _) =>
        {
            if (!_loading)
                GameTrace.RetraceDistance = (int)_numDistance.Value;
        };

        var labelMeters = Label("labelTraceMeters", "m", _numDistance.Right + 6, y + 6);
        labelDistance.SizeChanged += (_, _) =>
        {
            _numDistance.Left = Math.Max(150, labelDistance.Right + 8);
            labelMeters.Left = _numDistance.Right + 6;
        };

        // the bot-following options (next to the trace ones)
        var bottomLeft = y + 36;
        // Rewinds the cursor so the right column begins at the button row.
        y = yButtons;
        _checkWithBot = Check("checkTraceWithBot", "Follow with the bot (fight, buff, pick up)",
            RightColumn, y);
        _checkWithBot.Checked = false;
        // UpdateBotOptions runs even while loading, so the enabled state always follows the
        // checkbox.
        _checkWithBot.CheckedChanged += (_, _) =>
        {
            if (!_loading)
                PlayerConfig.Set(WithBotKey, _checkWithBot.Checked);
            UpdateBotOptions();
        };

        y += 34;
        // The y += 30 inside each initializer moves the cursor in array order, placing the five
        // checkboxes 30 px apart.
        _followOptions = new[]
        {
            (Check: Check("checkTraceAttackInRange", "Attack monsters (within the follow range)",
                 400, y), Key: "AttackInRange", Default: true),
            (Check: Check("checkTraceKillAllFirst", "Kill all monsters before following",
                 400, y += 30), Key: "KillAllFirst", Default: false),
            (Check: Check("checkTraceBuffs", "Buffs", 400, y += 30), Key: "Buffs", Default: true),
            (Check: Check("checkTracePartyBuffs", "Party buffs", 400, y += 30), Key: "PartyBuffs",
                 Default: true),
            (Check: Check("checkTracePickItems", "Pick up items", 400, y += 30), Key: "PickItems",
                 Default: true)
        };
        // Defaults are set before the handler is attached, so they are not saved; each lambda
        // captures its own check and key from the deconstructed iteration.
        foreach (var (check, key, defaultValue) in _followOptions)
        {
            check.Checked = defaultValue;
            check.CheckedChanged += (_, _) =>
            {
                if (!_loading)
                    PlayerConfig.Set("RSBot.Training.Follow." + key, check.Checked);
            };
        }

        y += 36;
        var labelFollowDistance = Label("labelTraceFollowDistance", "Follow range:", 400, y + 6);
        _numFollowDistance = new SDUI.Controls.NumUpDown
        {
            Name = "numTraceFollowDistance",
            Minimum = 3,
            Maximum = 50,
            Value = 10,
            Size = new Size(70, 31),
            Location = new Point(520, y)
        };
        _numFollowDistance.ValueChanged += (_, _) =>
        {
            if (!_loading)
                PlayerConfig.Set("RSBot.Training.Follow.Distance", (int)_numFollowDistance.Value);
        };

        var labelFollowMeters = Label("labelTraceFollowMeters", "m", _numFollowDistance.Right + 6, y + 6);
        labelFollowDistance.SizeChanged += (_, _) =>
        {
            _numFollowDistance.Left = Math.Max(520, labelFollowDistance.Right + 8);
            labelFollowMeters.Left = _numFollowDistance.Right + 6;
        };

        // Puts the hint under the taller column; with these steps the left column ends at 280 and
        // the right at 270 + 40 = 310, so the hint sits at 310.
        y = Math.Max(bottomLeft, y + 40);
        var hint = Label("labelTraceHint",
            "The game's own trace, while the bot is stopped. With \"Follow with the bot\" the bot runs, moves with the game's trace and fights, buffs and picks up as chosen (the same settings as Training > Follow).",
            EdgeMargin, y);
        // Wraps the hint within the box minus 18 px on each side.
        hint.MaximumSize = new Size(box.Width - 36, 0);

        box.Controls.AddRange(new Control[]
        {
            labelPlayer, _comboPlayer, refresh, btnStart, _btnStop, _labelState, _labelPosition,
            _checkAutoRetrace, labelDistance, _numDistance, labelMeters
        });
        box.Controls.Add(_checkWithBot);
        foreach (var option in _followOptions)
            box.Controls.Add(option.Check);
        box.Controls.AddRange(new Control[]
        {
            labelFollowDistance, _numFollowDistance, labelFollowMeters, hint
        });
        // Starting height with 40 px of slack; once the hint wraps and resizes, the box is trimmed
        // to 12 px below it.
        box.Height = hint.Bottom + 40;
        hint.SizeChanged += (_, _) => box.Height = hint.Bottom + 12;

        var tabs = new SDUI.Controls.TabControl
        {
            Name = "tabTrace",
            Dock = DockStyle.Fill,
            ItemSize = new Size(80, 24),
            Radius = new Padding(4)
        };
        // BuildOptions is called before BuildCommands here, and that order is needed for
        // _traceOptions to exist when BuildCommands appends to it.
        tabs.TabPages.Add(Page("tabPageTrace", "Trace", box));
        tabs.TabPages.Add(Page("tabPageTraceOptions", "Trace options", BuildOptions()));
        tabs.TabPages.Add(Page("tabPageTraceCommands", "Chat commands", BuildCommands()));

        Controls.Add(tabs);

        // Applies the enabled state for the unchecked default, so the follow options start
        // disabled.
        UpdateBotOptions();

        // Both events reload the controls. The HandleCreated hook covers a first load, because
        // OnLoadCharacter does nothing until a handle exists.
        EventManager.SubscribeEvent("OnLoadCharacter", new Action(OnLoadCharacter));
        EventManager.SubscribeEvent("OnProfileChanged", new Action(OnLoadCharacter));
        HandleCreated += (_, _) => OnLoadCharacter();

        // A WinForms timer raises Tick on the UI thread, so UpdateState can touch controls without
        // invoking.
        _timer = new System.Windows.Forms.Timer { Interval = 500 };
        _timer.Tick += (_, _) => UpdateState();
        _timer.Start();
        Disposed += (_, _) => _timer.Dispose();

        // Each time the panel is shown it reloads saved settings; the player list is filled only
        // while it is still empty.
        VisibleChanged += (_, _) =>
        {
            if (!Visible)
                return;
            if (_comboPlayer.Items.Count == 0)
                FillPlayers();
            OnLoadCharacter();
        };
    }

    /// <summary>
    ///     Wraps content in a TabPage that scrolls (with a bit of height), so nothing is cut off.
    /// </summary>
    private static TabPage Page(string name, string text, Control content)
    {
        // Auto-scroll with an 8 px bottom margin lets content taller than the tab be scrolled to
        // its end.
        var page = new TabPage
        {
            Name = name,
            Text = text,
            AutoScroll = true,
            AutoScrollMargin = new Size(0, 8),
            BackColor = Color.White,
            Padding = new Padding(4)
        };

        content.Location = new Point(8, 8);
        page.Controls.Add(content);

        return page;
    }

    /// <summary>
    /// Shared style for the option and command boxes; they all have the same width, so only the
    /// height varies.
    /// </summary>
    private static SDUI.Controls.GroupBox Group(string name, string text, int height) => new()
    {
        Name = name,
        Text = text,
        Padding = new Padding(4, 12, 4, 4),
        Radius = 10,
        ShadowDepth = 4,
        Location = new Point(8, 8),
        Size = new Size(734, height)
    };

    private SDUI.Controls.GroupBox BuildOptions()
    {
        // The starting height of 230 fits the rows built below.
        var box = Group("groupBoxTraceOptions", "Trace options", 230);

        var y = 36;
        var labelAttack = Label("labelTraceAttackMode", "Attack:", EdgeMargin, y + 4);
        _comboAttackMode = new SDUI.Controls.ComboBox
        {
            Name = "comboTraceAttackMode",
            DrawMode = DrawMode.OwnerDrawVariable,
            DropDownStyle = ComboBoxStyle.DropDownList,
            ItemHeight = 17,
            Radius = 5,
            ShadowDepth = 4f,
            Width = 250,
            Location = new Point(100, y)
        };
        // Item order defines the stored AttackMode value: 0 is every monster in range, 1 is
        // attackers, and 2 is the leader's target.
        _comboAttackMode.Items.AddRange(new object[]
        {
            Lang("TraceAttackAll", "All monsters in the follow range"),
            Lang("TraceAttackAttackers", "Those attacking me or the leader"),
            Lang("TraceAttackLeaderTarget", "Only the leader's target")
        });
        // Set before the handler is attached, so the default is not saved.
        _comboAttackMode.SelectedIndex = 0;
        // SelectedIndex is -1 when nothing is selected, and that value is never stored.
        _comboAttackMode.SelectedIndexChanged += (_, _) =>
        {
            if (!_loading && _comboAttackMode.SelectedIndex >= 0)
                PlayerConfig.Set("RSBot.Training.Follow.AttackMode", _comboAttackMode.SelectedIndex);
        };
        labelAttack.SizeChanged += (_, _) => _comboAttackMode.Left = Math.Max(100, labelAttack.Right + 8);

        y += 42;
        var optZerk = Check("checkTraceZerkWithLeader", "Berserk when the leader goes Berserk", EdgeMargin, y);
        var optRevive = Check("checkTraceReviveScroll",
            "When I die: resurrection scroll (no return to town)", EdgeMargin, y += 30);
        var optTp = Check("checkTraceTpWithLeader", "Teleport with the leader (party needed)",
            EdgeMargin, y += 30);
        var optResume = Check("checkTraceResume", "Trace again after a disconnect", EdgeMargin, y += 30);

        // Rewinds the cursor for the right column of this box.
        y = 36;
        _labelResSkill = Label("labelTraceResSkill", string.Empty, RightColumn, y + 4);
        // Wraps within the space left of the box edge: 734 − 380 − 18 = 336 px.
        _labelResSkill.MaximumSize = new Size(box.Width - RightColumn - EdgeMargin, 0);

        y += 36;
        var optResLeaders = Check("checkTraceResLeaders", "Resurrect: the leader list", RightColumn, y);
        var optResNearby = Check("checkTraceResNearby", "Resurrect: everybody nearby", RightColumn,
            y += 30);

        y += 40;
        var btnResNow = Button("btnTraceResNow", "Resurrect now", RightColumn, y, 140, ResurrectNow);
        _labelResState = Label("labelTraceResState", string.Empty, 530, y + 6);
        // The result text sits right of the button and wraps in 734 − 380 − 150 − 18 = 186 px.
        _labelResState.MaximumSize = new Size(box.Width - RightColumn - 150 - EdgeMargin, 0);

        // Unnamed tuples match the named tuple field type. Only Resume defaults to on.
        _traceOptions = new[]
        {
            (optZerk, "RSBot.Trace.ZerkWithLeader", false),
            (optRevive, "RSBot.Trace.ReviveScroll", false),
            (optTp, "RSBot.Trace.TpWithLeader", false),
            (optResume, "RSBot.Trace.Resume", true),
            (optResLeaders, "RSBot.Trace.ResLeaders", false),
            (optResNearby, "RSBot.Trace.ResNearby", false)
        };

        box.Controls.AddRange(new Control[]
        {
            labelAttack, _comboAttackMode, _labelResSkill, btnResNow, _labelResState
        });
        AddOptions(box, _traceOptions);
        return box;
    }

    private SDUI.Controls.GroupBox BuildCommands()
    {
        // The starting height is replaced below once the help list's bottom is known.
        var box = Group("groupBoxTraceCommands", "Chat commands", 660);

        // left column: who listens
        var y = 36;
        var optMaster = Check("checkTraceListenMaster", "Listen to the party leader", EdgeMargin, y);
        var optList = Check("checkTraceListenList", "Listen to the leader list", EdgeMargin, y += 30);
        y += 36;
        var labelInfo = Label("labelTraceCommandsInfo",
            "Commands are taken from whispers and the party chat only. Nothing is done while BOI, HWT or Styria runs.",
            EdgeMargin, y);
        labelInfo.MaximumSize = new Size(342, 0);

        // right column: the leader list
        var labelLeaders = Label("labelTraceLeaders", "Leader list:", RightColumn, 36);
        _listLeaders = new SDUI.Controls.ListView
        {
            Name = "listTraceLeaders",
            BorderStyle = BorderStyle.FixedSingle,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.None,
            MultiSelect = false,
            View = System.Windows.Forms.View.Details,
            Location = new Point(RightColumn, 60),
            Size = new Size(box.Width - RightColumn - EdgeMargin, 120)
        };
        // A single header-less column, slightly narrower than the list itself.
        _listLeaders.Columns.Add(string.Empty, _listLeaders.Width - 24);
        // Double-clicking a name removes the selected entry.
        _listLeaders.DoubleClick += (_, _) => RemoveLeader();
        var btnAdd = Button("btnTraceLeaderAdd", "Add", RightColumn, 188, 100, AddLeader);
        var btnAddSelected = Button("btnTraceLeaderAddSelected", "Add the player", 488, 188, 120,
            AddSelectedLeader);
        var btnRemove = Button("btnTraceLeaderRemove", "Remove", 616, 188, 100, RemoveLeader);

        // bottom: command help
        y = 236;
        var labelHelp = Label("labelTraceCommandsHelp", "Commands (upper or lower case):", EdgeMargin, y);
        var help = new SDUI.Controls.ListView
        {
            Name = "listTraceCommandsHelp",
            BorderStyle = BorderStyle.FixedSingle,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            MultiSelect = false,
            ShowItemToolTips = true,
            View = System.Windows.Forms.View.Details,
            Location = new Point(EdgeMargin, y + 24),
            Size = new Size(box.Width - 36, 390)
        };
        help.Columns.Add(Lang("TraceHelpCommand", "Command"), 220);
        help.Columns.Add(Lang("TraceHelpExample", "Example"), 120);
        help.Columns.Add(Lang("TraceHelpInfo", "What it does"), help.Width - 220 - 120 - 24);
        // Each Help tuple gives a key, a command name, an ignored field, an example and a
        // description. The description is the fallback for the localized "TraceCmd{key}Info" text
        // and is also used as the tooltip.
        foreach (var (key, name, _, example, info) in TraceCommands.Help)
        {
            var infoText = Lang("TraceCmd" + key + "Info", info);
            var item = new ListViewItem(new[] { name, example, infoText })
            {
                ToolTipText = infoText
            };
            help.Items.Add(item);
        }

        box.Controls.AddRange(new Control[]
        {
            labelInfo, labelLeaders, _listLeaders, btnAdd, btnAddSelected, btnRemove, labelHelp, help
        });

        var options = new[]
        {
            (optMaster, "RSBot.Party.Commands.ListenFromMaster", false),
            (optList, "RSBot.Party.Commands.ListenOnlyList", false)
        };
        AddOptions(box, options);

        // Appends the two listen options so OnLoadCharacter reloads them too. This needs
        // _traceOptions to have been set by BuildOptions already, or Concat gets a null source.
        _traceOptions = _traceOptions.Concat(options).ToArray();
        // Fits the box to the help list: 236 + 24 + 390 + 16 = 666.
        box.Height = help.Bottom + 16;

        return box;
    }

    /// <summary>
    /// Same pattern as the follow options, but each key is a full PlayerConfig key. The default is
    /// applied before the handler is attached, and each checkbox is added to the given box.
    /// </summary>
    private void AddOptions(Control box, (SDUI.Controls.CheckBox Check, string Key, bool Default)[] options)
    {
        foreach (var (check, key, defaultValue) in options)
        {
            check.Checked = defaultValue;
            check.CheckedChanged += (_, _) =>
            {
                if (!_loading)
                    PlayerConfig.Set(key, check.Checked);
            };
            box.Controls.Add(check);
        }
    }

    /// <summary>
    /// The match ignores case, so "Alice" and "alice" count as the same leader.
    /// </summary>
    private bool HasLeader(string name)
        => _listLeaders.Items.Cast<ListViewItem>()
            .Any(p => string.Equals(p.Text, name, StringComparison.OrdinalIgnoreCase));

    private void AddLeader()
    {
        // A modal name prompt; anything but OK leaves the list unchanged.
        using var dialog = new SDUI.Controls.InputDialog("Input", LanguageManager.GetLang("CharName"),
            Lang("TraceEnterLeaderName", "Enter the name of the player"),
            SDUI.Controls.InputDialog.InputType.AlphaNumeric);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // A null dialog value is passed on as null and rejected by the overload.
        AddLeader(dialog.Value?.ToString());
    }

    /// <summary>
    /// With nothing selected the cast gives null, which the overload ignores.
    /// </summary>
    private void AddSelectedLeader()
        => AddLeader(_comboPlayer.SelectedItem as string);

    /// <summary>
    /// Trims the name and rejects empty names, names with braces or commas, and duplicates. A comma
    /// would be ambiguous, because the list is saved joined with ",".
    /// </summary>
    private void AddLeader(string name)
    {
        name = name?.Trim();
        if (string.IsNullOrEmpty(name)
            || name.IndexOfAny(new[] { '{', '}', ',' }) >= 0
            || HasLeader(name))
            return;

        _listLeaders.Items.Add(name);
        SaveLeaders();
    }

    private void RemoveLeader()
    {
        if (_listLeaders.SelectedIndices.Count == 0)
            return;

        // MultiSelect is off, so at most one entry is selected.
        _listLeaders.Items.RemoveAt(_listLeaders.SelectedIndices[0]);
        SaveLeaders();
    }

    /// <summary>
    /// Rewrites the whole list as one comma-joined config value and saves the config at once.
    /// </summary>
    private void SaveLeaders()
    {
        PlayerConfig.SetArray("RSBot.Party.Commands.PlayersList",
            _listLeaders.Items.Cast<ListViewItem>().Select(p => p.Text).ToArray(), ",");
        PlayerConfig.Save(false);
    }

    /// <summary>
    /// Clears the old result, then runs the resurrection off the UI thread so the form stays
    /// responsive.
    /// </summary>
    private void ResurrectNow()
    {
        _labelResState.Text = string.Empty;
        Task.Run(() =>
        {
            string result;
            try
            {
                result = TraceCommands.ResurrectNow();
            }
            catch (Exception exception)
            {
                // Any exception's message is shown in place of a result.
                result = exception.Message;
            }

            // BeginInvoke needs a live handle, so the result is dropped if the panel is gone.
            if (IsDisposed || !IsHandleCreated)
                return;

            // A null result shows the "Resurrecting..." text; any other string is shown as
            // returned.
            BeginInvoke(new Action(() =>
                _labelResState.Text = result ?? Lang("TraceResCast", "Resurrecting...")));
        });
    }

    private static SDUI.Controls.CheckBox Check(string name, string text, int x, int y) => new()
    {
        Name = name,
        Text = text,
        AutoSize = true,
        BackColor = Color.Transparent,
        Depth = 0,
        Ripple = true,
        Location = new Point(x, y)
    };

    /// <summary>
    /// Enables the follow options, follow range and attack mode only while "Follow with the bot" is
    /// checked. The null check lets this run even before BuildOptions has created the combo.
    /// </summary>
    private void UpdateBotOptions()
    {
        foreach (var (check, _, _) in _followOptions)
            check.Enabled = _checkWithBot.Checked;
        _numFollowDistance.Enabled = _checkWithBot.Checked;
        if (_comboAttackMode != null)
            _comboAttackMode.Enabled = _checkWithBot.Checked;
    }

    /// <summary>
    /// True only when the follow link reports a target and the bot is running.
    /// </summary>
    private static bool Following
        => FollowLink.Target?.Invoke() != null && Kernel.Bot?.Running == true;

    private static SDUI.Controls.Label Label(string name, string text, int x, int y) => new()
    {
        Name = name,
        Text = text,
        AutoSize = true,
        BackColor = Color.Transparent,
        Location = new Point(x, y)
    };

    private static SDUI.Controls.Button Button(string name, string text, int x, int y, int width,
        Action click)
    {
        var button = new SDUI.Controls.Button
        {
            Name = name,
            Text = text,
            Color = Color.Transparent,
            Radius = 6,
            ShadowDepth = 4f,
            Location = new Point(x, y),
            Size = new Size(width, 29)
        };
        // Wraps the supplied action so each helper-made button calls it on click.
        button.Click += (_, _) => click();

        return button;
    }

    /// <summary>
    /// Looks up a text in the RSBot.Protection language scope, returning the English fallback if
    /// there is none.
    /// </summary>
    private static string Lang(string key, string fallback)
        => LanguageManager.GetLangBySpecificKey("RSBot.Protection", key, fallback);

    private void OnLoadCharacter()
    {
        // Without a handle BeginInvoke cannot be used; the HandleCreated hook calls this again
        // later.
        if (IsDisposed || !IsHandleCreated)
            return;

        // Marshals to the UI thread, because the subscribed events may be raised on other threads.
        BeginInvoke(new Action(() =>
        {
            _loading = true;
            _checkAutoRetrace.Checked = GameTrace.AutoRetrace;
            _numDistance.Value = GameTrace.RetraceDistance;

            _checkWithBot.Checked = PlayerConfig.Get(WithBotKey, false);
            foreach (var (check, key, defaultValue) in _followOptions)
                check.Checked = PlayerConfig.Get("RSBot.Training.Follow." + key, defaultValue);
            // Clamps a saved distance outside 3–50, e.g. 80 becomes 50, so it fits the control's
            // range.
            _numFollowDistance.Value = Math.Clamp(
                PlayerConfig.Get("RSBot.Training.Follow.Distance", 10), 3, 50);

            // The stored attack mode is used directly as the combo index.
            _comboAttackMode.SelectedIndex = TraceOptions.AttackMode;
            foreach (var (check, key, defaultValue) in _traceOptions)
                check.Checked = PlayerConfig.Get(key, defaultValue);
            // Rebuilds the leader list from saved options, skipping blank names.
            _listLeaders.Items.Clear();
            foreach (var leader in TraceOptions.Leaders.Where(l => !string.IsNullOrWhiteSpace(l)))
                _listLeaders.Items.Add(leader);
            // Cleared before UpdateBotOptions, so later user changes are saved again.
            _loading = false;

            UpdateBotOptions();
        }));
    }

    /// <summary>
    ///     Lists the players in sight in the dropdown, keeping the selected one if possible.
    /// </summary>
    private void FillPlayers()
    {
        // Keeps the current selection, or else the current trace target, across the refresh.
        var selected = (_comboPlayer.SelectedItem as string) ?? GameTrace.Target;
        var names = GameTrace.PlayersInSight().Select(p => p.Name).ToList();
        // Keeps a selected name that has gone out of sight at the top; e.g. a target "A" with "B"
        // and "C" in sight gives A, B, C with A still selected.
        if (!string.IsNullOrEmpty(selected) && !names.Contains(selected))
            names.Insert(0, selected);

        _comboPlayer.Items.Clear();
        foreach (var name in names)
            _comboPlayer.Items.Add(name);

        // If there was no earlier choice, the first player in sight is selected; if there are
        // none, nothing is selected.
        if (selected != null && names.Contains(selected))
            _comboPlayer.SelectedItem = selected;
        else if (names.Count > 0)
            _comboPlayer.SelectedIndex = 0;
    }

    private void StartTrace()
    {
        var name = _comboPlayer.SelectedItem as string;

        // Following with the bot needs the follow link and the Training botbase; otherwise the
        // trace is not started.
        if (_checkWithBot.Checked)
        {
            if (FollowLink.Start == null || Kernel.Bot?.Botbase?.Name != "RSBot.Training")
            {
                _labelState.Text = Lang("TraceNotTraining", "Choose the Training botbase first.");
                return;
            }
        }

        // Null means the trace started; any other value is a failure code mapped to a message
        // below.
        var failure = TraceControl.Start(name);
        // Unknown codes, including an empty player choice, fall through to the "choose a player"
        // hint.
        _labelState.Text = failure switch
        {
            null => string.Empty,
            "not_in_game" => Lang("TraceNotInGame", "Not in the game."),
            "bot_running" => Lang("TraceBotRunning",
                "The bot is running: stop it, or choose \"Follow with the bot\"."),
            "no_training" or "not_training" => Lang("TraceNotTraining",
                "Choose the Training botbase first."),
            _ => Lang("TraceChoosePlayer", "Choose a player in sight (Refresh lists them).")
        };
    }

    private void StopTrace()
    {
        // The timer's next tick updates the label and the Stop button.
        TraceControl.Stop();
        // the state is shown by the timer
    }

    private void UpdateState()
    {
        // Skips work while the panel is hidden, but still runs before a handle exists.
        if (IsDisposed || (IsHandleCreated && !Visible))
            return;

        // "Stop trace" is enabled while the bot-following run is on, too
        var following = Following;
        // While following, the target comes from the follow link; otherwise it comes from the game
        // trace.
        var tracing = following ? FollowLink.Target?.Invoke() : GameTrace.Target;
        // Assigned only on change, so the button is not set on every tick.
        if (_btnStop.Enabled != (tracing != null))
            _btnStop.Enabled = tracing != null;

        // State and retry count are read together in one snapshot.
        var (state, tries) = GameTrace.Snapshot();
        string stateText;
        if (following)
            stateText = string.Format(Lang("TraceWithBot",
                "Following {0} with the bot (game's trace)"), tracing);
        else
        {
            // States not listed here give null; the label then keeps its text or switches to
            // "stopped".
            stateText = state switch
            {
                GameTrace.TraceState.Requesting => string.Format(Lang("TraceRequesting",
                    "Asking to trace {0}..."), tracing),
                GameTrace.TraceState.Active => string.Format(Lang("TraceActive", "Tracing {0}"), tracing),
                GameTrace.TraceState.Broken => GameTrace.AutoRetrace
                    ? string.Format(Lang("TraceBrokenRetry", "Trace of {0} ended; tries in a row {1}/{2}"),
                        tracing, tries, GameTrace.MaxTries)
                    : string.Format(Lang("TraceBroken", "Trace of {0} ended"), tracing),
                GameTrace.TraceState.Waiting => string.Format(Lang("TraceWaiting",
                    "{0} is not in sight; waiting"), tracing),
                GameTrace.TraceState.GaveUp => Lang("TraceGaveUp",
                    "Trace given up (see the log)"),
                _ => null
            };
        }

        // a state the game reported should not be overwritten by the plain "stopped" text afterwards
        if (stateText != null && _labelState.Text != stateText)
            _labelState.Text = stateText;
        else if (stateText == null && _wasTracing)
            _labelState.Text = Lang("TraceStopped", "Trace stopped");

        // Stored after the label logic, so "Trace stopped" is written only on the first tick after
        // the target is lost.
        _wasTracing = tracing != null;

        // show the selected player's position, even if the trace is not on
        var name = tracing ?? (_comboPlayer.SelectedItem as string);
        // Looks up the shown name among the players in sight; null means the player is not found.
        var player = GameTrace.Find(name);
        string positionText;
        if (player == null)
        {
            positionText = string.IsNullOrEmpty(name)
                ? Lang("TraceNoPlayer", "Position: -")
                : string.Format(Lang("TraceNotInSight", "Position: {0} is not in sight"), name);
        }
        else
        {
            // Dungeon positions are shown as their raw X/Y; elsewhere Area.WorldOf converts them
            // to world coordinates.
            var position = player.Movement.Source;
            var (x, y) = position.Region.IsDungeon
                ? ((double)position.X, (double)position.Y)
                : Area.WorldOf(position);
            // Coordinates and the distance to our character are rounded to whole numbers for
            // display.
            positionText = string.Format(Lang("TracePosition", "Position: X {0}, Y {1} ({2} m away)"),
                (int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(position.DistanceToPlayer()));
        }

        // Set only on change, to avoid redrawing the label every 500 ms.
        if (_labelPosition.Text != positionText)
            _labelPosition.Text = positionText;

        // Null when no resurrection skill is chosen or it has no record, which shows the "no
        // skill" hint.
        var skillName = SkillManager.ResurrectionSkill?.Record?.GetRealName();
        var resSkillText = skillName == null
            ? Lang("TraceResNoSkill", "No resurrection skill chosen (Skills tab).")
            : string.Format(Lang("TraceResSkill", "Resurrection skill (Skills tab): {0}"), skillName);
        if (_labelResSkill.Text != resSkillText)
            _labelResSkill.Text = resSkillText;
    }
}
