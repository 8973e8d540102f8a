/*
 * The Skills tab: the chains to learn and the chains to take down, each a SkillTreeView of the
 * character's masteries, and the settings the skill parts read: learning on, learning while the bot
 * is stopped, the skill down with its mastery option and hearts threshold, one level of a mastery
 * learned on request, and the resurrection skill (SkillManager.ResurrectionSkill) chosen among the
 * known skills. Every change is saved to the player config at once.
 */
using RSBot.Core;
using RSBot.Core.Components;
using RSBot.Core.Event;
using RSBot.Core.Objects.Skill;
using RSBot.Skills.Components;
using SDUI.Controls;

namespace RSBot.Skills.Views;

/// <summary>
/// Builds the Skills tab and keeps its controls in step with the player config. The constructor
/// lays out the two chain trees and the side groups and hooks each control to write its key through
/// Save. It also subscribes to game events that refill the combos through Ui. LoadSettings and Fill
/// raise _loading while they change controls, so the change events this fires neither write back
/// nor start a learn. Learning runs on workers, through SkillsPlugin.LearnChosen and LearnMastery.
/// </summary>
internal sealed class Main : UserControl
{
    /// <summary>A combo box entry: the key kept, the text shown.</summary>
    private sealed record Choice(object Key, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// The learn tree gets SkillsPlugin.LearnChosen, so a changed tick there starts a learn; the
    /// remove tree gets no callback.
    /// </summary>
    private readonly SkillTreeView _learnTree = new(SkillTree.LearnSkillsKey, SkillsPlugin.LearnChosen);
    private readonly SkillTreeView _removeTree = new(SkillTree.RemoveSkillsKey, null);
    private readonly SDUI.Controls.CheckBox _checkLearn = new() { Text = "Learn the ticked chains", AutoSize = true };
    private readonly SDUI.Controls.CheckBox _checkBotStopped = new() { Text = "Also while the bot is stopped", AutoSize = true };
    private readonly SDUI.Controls.Label _labelSkillPoints = new() { AutoSize = true };
    internal readonly SDUI.Controls.ComboBox ComboMastery = NewCombo();
    private readonly SDUI.Controls.Button _buttonMastery = new() { Text = "Learn one mastery level", Size = new Size(236, 28) };
    private readonly SDUI.Controls.CheckBox _checkSkillDown = new() { Text = "Take the ticked chains down", AutoSize = true };
    private readonly SDUI.Controls.CheckBox _checkLowerMastery = new() { Text = "Lower masteries left without skills", AutoSize = true };
    /// <summary>
    /// LoadSettings clamps stored values into this 10 to 10000 range before assigning them.
    /// </summary>
    private readonly NumUpDown _numHearts = new() { Minimum = 10, Maximum = 10000, Increment = 10, Width = 80 };
    internal readonly SDUI.Controls.ComboBox ComboResurrection = NewCombo();
    /// <summary>
    /// True while code fills controls; Save and the learn in Bind skip their work while it holds.
    /// </summary>
    private bool _loading;

    public Main()
    {
        Size = new Size(900, 560);
        BackColor = SDUI.ColorScheme.BackColor;
        ForeColor = SDUI.ColorScheme.ForeColor;

        var trees = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        trees.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        trees.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        trees.Controls.Add(Box("Chains to learn", _learnTree), 0, 0);
        trees.Controls.Add(Box("Chains to take down (Curst hearts)", _removeTree), 1, 0);

        var side = new Panel { Dock = DockStyle.Right, Width = 270 };
        // The groups sit at fixed y values with fixed heights, each ending just above the next:
        // 4+160=164 before 170, and 170+136=306 before 312.
        side.Controls.Add(Group("Learn", 4, 160, _checkLearn, _checkBotStopped, _labelSkillPoints, ComboMastery, _buttonMastery));
        side.Controls.Add(Group("Skill down", 170, 136, _checkSkillDown, _checkLowerMastery,
            new SDUI.Controls.Label { Text = "Back to town at hearts:", AutoSize = true }, _numHearts));
        side.Controls.Add(Group("Resurrection skill (Trace)", 312, 60, ComboResurrection));
        Controls.Add(trees);
        Controls.Add(side);

        // The last argument says whether a change starts a learn: the two learn boxes do, while
        // the two skill-down boxes only save.
        Bind(_checkLearn, SkillTree.LearnSkillsEnabledKey, true);
        Bind(_checkBotStopped, "RSBot.Skills.checkLearnMasteryBotStopped", true);
        Bind(_checkSkillDown, SkillTree.SkillDownEnabledKey, false);
        Bind(_checkLowerMastery, SkillTree.SkillDownMasteryKey, false);
        _numHearts.ValueChanged += (_, _) => Save(SkillTree.SkillDownHeartsKey, (int)_numHearts.Value);
        // No selection, or an entry that is not a Choice, saves an empty string, the same key as
        // the (none) entry.
        ComboResurrection.SelectedIndexChanged += (_, _) =>
            Save(SkillManager.ResurrectionSkillKey, (ComboResurrection.SelectedItem as Choice)?.Key ?? string.Empty);
        _buttonMastery.Click += (_, _) => LearnMasteryLevel();

        // Each handler goes through Ui, which posts its work to the control's thread: mastery and
        // SP events refill the mastery combo, and skill events refill the resurrection combo.
        EventManager.SubscribeEvent("OnLoadCharacter", () => Ui(LoadSettings));
        EventManager.SubscribeEvent("OnUpdateSkillPoints", () => Ui(FillMasteries));
        EventManager.SubscribeEvent("OnLearnSkillMastery", (Action<MasteryInfo>)(_ => Ui(FillMasteries)));
        EventManager.SubscribeEvent("OnWithdrawMastery", (Action<uint, byte>)((_, _) => Ui(FillMasteries)));
        EventManager.SubscribeEvent("OnSkillLearned", (Action<SkillInfo>)(_ => Ui(FillResurrection)));
        EventManager.SubscribeEvent("OnSkillUpgraded", (Action<SkillInfo, SkillInfo>)((_, _) => Ui(FillResurrection)));
        EventManager.SubscribeEvent("OnWithdrawSkill", (Action<SkillInfo, SkillInfo>)((_, _) => Ui(FillResurrection)));
        // OnLoadCharacter may already have fired when the tab is built while a character is in
        // game, so the settings are shown at once.
        if (Game.Player != null)
            LoadSettings();
    }

    private static SDUI.Controls.ComboBox NewCombo() =>
        new() { DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, Width = 236 };

    private static SDUI.Controls.GroupBox Box(string title, Control content)
    {
        content.Dock = DockStyle.Fill;
        var box = new SDUI.Controls.GroupBox { Text = title, Dock = DockStyle.Fill, Padding = new Padding(8, 20, 8, 8), Radius = 6 };
        box.Controls.Add(content);
        return box;
    }

    /// <summary>A group of controls stacked from the top, at y in the side panel.</summary>
    private static SDUI.Controls.GroupBox Group(string title, int y, int height, params Control[] controls)
    {
        var box = new SDUI.Controls.GroupBox { Text = title, Location = new Point(4, y), Size = new Size(260, height), Radius = 6 };
        var top = 22;
        foreach (var control in controls)
        {
            control.Location = new Point(12, top);
            // Each control is placed 4 pixels below the one before; for example, a control 24 high
            // at 22 moves the next one to 50.
            top += control.Height + 4;
            box.Controls.Add(control);
        }

        return box;
    }

    private void Ui(Action action)
    {
        // Events after the tab is closed are dropped. Before the handle exists BeginInvoke cannot
        // post, so the action runs on the caller's thread.
        if (IsDisposed)
            return;
        if (IsHandleCreated)
            BeginInvoke(action);
        else
            action();
    }

    private void Bind(System.Windows.Forms.CheckBox box, string key, bool learns)
    {
        box.CheckedChanged += (_, _) =>
        {
            Save(key, box.Checked);
            if (learns && !_loading)
                SkillsPlugin.LearnChosen();
        };
    }

    private void Save<T>(string key, T value)
    {
        if (_loading)
            return;
        PlayerConfig.Set(key, value);
        // Each change rewrites the whole file; until a character is loaded, PlayerConfig.Save has
        // no path and writes nothing.
        PlayerConfig.Save();
    }

    /// <summary>Shows the settings of the character just loaded.</summary>
    private void LoadSettings()
    {
        _loading = true;
        try
        {
            // An unset key shows its box cleared; the CheckedChanged these setters raise is kept
            // by _loading from saving or learning.
            _checkLearn.Checked = PlayerConfig.Get(SkillTree.LearnSkillsEnabledKey, false);
            _checkBotStopped.Checked = PlayerConfig.Get("RSBot.Skills.checkLearnMasteryBotStopped", false);
            _checkSkillDown.Checked = PlayerConfig.Get(SkillTree.SkillDownEnabledKey, false);
            _checkLowerMastery.Checked = PlayerConfig.Get(SkillTree.SkillDownMasteryKey, false);
            // For example, a stored 5 shows as 10 and 20000 as 10000, and the clamped value is not
            // saved back.
            _numHearts.Value = Math.Max(_numHearts.Minimum, Math.Min(_numHearts.Maximum,
                PlayerConfig.Get(SkillTree.SkillDownHeartsKey, SkillTree.SkillDownHeartsDefault)));
        }
        finally
        {
            _loading = false;
        }

        FillMasteries();
        FillResurrection();
    }

    private void FillMasteries()
    {
        var player = Game.Player;
        if (player == null)
            return;

        _labelSkillPoints.Text = $"Skill points: {player.SkillPoints}";
        // Kept so the refill selects the same mastery again by its id if it still exists.
        var selected = (ComboMastery.SelectedItem as Choice)?.Key;
        Fill(ComboMastery, player.Skills.Masteries.ToArray()
            .Select(m => new Choice(m.Id, $"{m.Record?.Name ?? m.Id.ToString()} Lv {m.Level}")), selected);
    }

    private void FillResurrection()
    {
        // One entry per skill group, the highest Basic_Level known: with levels 1 and 3 of a group
        // only level 3 is listed. Each entry is keyed by its group, so a saved choice still
        // matches after an upgrade; with no player the list is empty.
        var known = Game.Player?.Skills.KnownSkills.ToArray().Where(s => s.Record != null)
            .GroupBy(s => s.Record.Basic_Group).Select(g => g.OrderByDescending(s => s.Record.Basic_Level).First())
            .Select(s => new Choice(s.Record.Basic_Group, $"{s.Record.GetRealName()} Lv {s.Record.Basic_Level}")) ?? [];
        Fill(ComboResurrection, new[] { new Choice(string.Empty, "(none)") }.Concat(known),
            PlayerConfig.Get(SkillManager.ResurrectionSkillKey, string.Empty));
    }

    private void Fill(SDUI.Controls.ComboBox combo, IEnumerable<Choice> choices, object selected)
    {
        _loading = true;
        try
        {
            combo.Items.Clear();
            foreach (var choice in choices)
                combo.Items.Add(choice);
            // Selects the entry whose key equals the saved one, else the first entry, else
            // nothing. Equals compares boxed keys by value, so a uint id matches; _loading keeps
            // the selection event from saving.
            combo.SelectedItem = combo.Items.Cast<Choice>().FirstOrDefault(c => Equals(c.Key, selected))
                                 ?? (combo.Items.Count > 0 ? combo.Items[0] : null);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>Learns one level of the mastery picked, on a worker (the learn waits for the answer).</summary>
    internal void LearnMasteryLevel()
    {
        // Only a uint key passes, so the click does nothing while no mastery is picked.
        if (ComboMastery.SelectedItem is Choice { Key: uint id })
            Task.Run(() => LearnMasteryHandler.LearnMastery(id));
    }
}
