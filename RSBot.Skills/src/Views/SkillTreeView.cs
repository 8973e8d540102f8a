using RSBot.Core;
using RSBot.Skills.Components;
using RSBot.Core.Event;
using RSBot.Core.Objects.Skill;
using SDUI;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;

namespace RSBot.Skills.Views;

/// <summary>
/// The mastery tree for the player's character. Each mastery is shown with its groups, and the
/// skill chains sit under each group. Ticking a chain tells the bot it is allowed to learn that
/// chain. The node's text and colour show whether the chain is learned, can be learned now, or is
/// still locked behind a mastery.
/// </summary>
[ToolboxItem(false)]
public sealed class SkillTreeView : TreeView
{
    private static readonly Color LearnedColor = Color.FromArgb(40, 170, 40);

    private static readonly Color LearnableColor = Color.FromArgb(230, 140, 20);

    private static readonly Color LockedColor = Color.Gray;

    private readonly string _settingKey;
    private readonly Action _changed;
    private readonly ImageList _icons = new() { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };
    private bool _filling;
    private ImageList _checkImages;
    private (Color Off, Color On) _checkImagesColors;

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string appName, string idList);

    /// <summary>
    /// Raised synchronously at the start of a rebuild of the tree.
    /// </summary>
    public event Action Filling;

    internal SkillTreeView(string settingKey, Action changed)
    {
        this._settingKey = settingKey;
        this._changed = changed;

        CheckBoxes = true;
        HideSelection = true;
        ShowLines = false;
        BorderStyle = BorderStyle.FixedSingle;
        ImageList = _icons;
        ItemHeight = 20;

        AfterCheck += OnTick;

        // Icons are loaded only for the nodes the user actually opens.
        BeforeExpand += (_, e) => LoadChildIcons(e.Node);

        // Theming needs the tree's own window, so it is applied once the handle exists.
        HandleCreated += (_, _) =>
        {
            ThemeTree();
            RefreshTree();
        };

        // Every event that can change a learned level or a mastery rebuilds the whole tree; the
        // event arguments are ignored.
        EventManager.SubscribeEvent("OnLoadCharacter", (Action)RefreshTree);
        EventManager.SubscribeEvent("OnSkillLearned", (Action<SkillInfo>)(_ => RefreshTree()));
        EventManager.SubscribeEvent("OnSkillUpgraded", (Action<SkillInfo, SkillInfo>)((_, _) => RefreshTree()));
        EventManager.SubscribeEvent("OnWithdrawSkill", (Action<SkillInfo, SkillInfo>)((_, _) => RefreshTree()));
        EventManager.SubscribeEvent("OnLearnSkillMastery", (Action<MasteryInfo>)(_ => RefreshTree()));
        EventManager.SubscribeEvent("OnWithdrawMastery", (Action<uint, byte>)((_, _) => RefreshTree()));
    }

    /// <summary>
    /// Rebuilds the tree from the player's current masteries. Safe to call at any time.
    /// </summary>
    public void RefreshTree()
    {
        if (IsDisposed)
            return;

        // Game events may arrive off the UI thread, so the tree is read on a worker and only Fill
        // touches the control.
        _ = Task.Run(LoadTree);
    }

    private void LoadTree()
    {
        try
        {
            // ToList takes a snapshot, so the later steps never enumerate the live mastery
            // collection.
            var masteries = Game.Player?.Skills?.Masteries?.ToList();
            if (masteries == null)
                return;

            // A duplicate mastery id makes ToDictionary throw; the catch below logs it and the
            // tree stays as it was.
            var groups = masteries.ToDictionary(m => m.Id, m => SkillTree.GroupsOf(m.Id));

            // BeginInvoke needs a handle; skipping here loses nothing because HandleCreated
            // refreshes the tree anyway.
            if (IsDisposed || !IsHandleCreated)
                return;

            BeginInvoke(new Action(() => Fill(masteries, groups)));
        }
        catch (Exception e)
        {
            Log.Debug($"[Skills] Mastery tree: {e.Message}");
        }
    }

    private void Fill(List<MasteryInfo> masteries, Dictionary<uint, List<SkillTreeGroup>> groups)
    {
        // Setting Checked below raises AfterCheck; this flag keeps OnTick from cascading or saving
        // during a rebuild.
        _filling = true;
        try
        {
            Filling?.Invoke();

            // Keep whatever the user has opened and scrolled to across a refresh.
            var expanded = new HashSet<string>(AllNodes(Nodes).Where(n => n.IsExpanded).Select(n => n.Name));
            var top = TopNode?.Name;

            // The ticked chains are stored under this view's setting key.
            var ticked = PlayerConfig.GetArray<string>(this._settingKey, ',').ToHashSet();

            // The theme is reapplied only when the scheme's back colour has changed since the last
            // fill.
            if (this.BackColor != ColorScheme.BackColor)
            {
                this.BackColor = ColorScheme.BackColor;
                this.ForeColor = ColorScheme.ForeColor;
                ThemeTree();
            }

            // EndUpdate is in the finally, so an exception part-way through cannot leave drawing
            // suspended.
            BeginUpdate();
            Nodes.Clear();
            foreach (var mastery in masteries)
            {
                var masteryNode = new TreeNode($"{mastery.Record?.Name ?? mastery.Id.ToString()} Lv {mastery.Level}")
                {
                    Name = $"m{mastery.Id}"
                };
                Nodes.Add(masteryNode);

                if (!groups.TryGetValue(mastery.Id, out var branches))
                    continue;

                foreach (var branch in branches)
                {
                    var branchNode = new TreeNode(branch.Name)
                    {
                        Name = $"g{mastery.Id}_{branch.Order}"
                    };
                    masteryNode.Nodes.Add(branchNode);

                    foreach (var chain in branch.Chains)
                    {
                        var known = chain.KnownLevel;
                        // The last level gives the maximum, so Levels must not be empty.
                        var max = chain.Levels[^1].Basic_Level;

                        var chainName = chain.First.GetRealName();
                        // The level (known/max) and the colour are what somebody reads at a glance.
                        var text = known > 0 ? $"{chainName} ({known}/{max})" : chainName;

                        var chainNode = new TreeNode(text)
                        {
                            Name = $"s{chain.Group}",
                            Tag = chain,
                            Checked = ticked.Contains(chain.Group),
                            ForeColor = known > 0 ? LearnedColor : (SkillTree.MasteryAllows(chain.First) ? LearnableColor : LockedColor)
                        };
                        branchNode.Nodes.Add(chainNode);
                    }

                    // All() is true for an empty list, so the count check keeps a group with no
                    // chains unticked.
                    branchNode.Checked = branchNode.Nodes.Count > 0 && branchNode.Nodes.Cast<TreeNode>().All(n => n.Checked);
                    SetIcon(branchNode, branch.Chains.FirstOrDefault());
                }

                // Tick the mastery when EVERY group under it is ticked, like a folder would.
                masteryNode.Checked = masteryNode.Nodes.Count > 0 && masteryNode.Nodes.Cast<TreeNode>().All(n => n.Checked);
                SetIcon(masteryNode, groups.GetValueOrDefault(mastery.Id)?.FirstOrDefault()?.Chains.FirstOrDefault());
            }

            // Reopen the nodes that were open before, loading their children's icons.
            foreach (var node in AllNodes(Nodes).Where(n => expanded.Contains(n.Name)).ToList())
            {
                // BeforeExpand calls this again, but children that already have an icon are
                // skipped.
                LoadChildIcons(node);
                node.Expand();
            }

            // Scroll back to the node that was at the top before the rebuild.
            if (top != null && AllNodes(Nodes).FirstOrDefault(n => n.Name == top) is { } topNode)
                TopNode = topNode;
        }
        finally
        {
            EndUpdate();
            _filling = false;
        }
    }

    /// <summary>
    /// Applies the light or dark window theme and draws check boxes in the colour scheme's colours.
    /// </summary>
    private void ThemeTree()
    {
        if (!IsHandleCreated)
            return;

        try
        {
            var back = ColorScheme.BackColor;
            // Weighted brightness: a back colour of (32, 32, 32) gives about 0.13, which counts as
            // dark; white gives 1.0.
            var dark = (0.299 * back.R + 0.587 * back.G + 0.114 * back.B) / 255d < 0.5;

            SetWindowTheme(Handle, dark ? "DarkMode_Explorer" : "Explorer", null);

            var colors = (ColorScheme.BorderColor, ColorScheme.AccentColor);
            // The images are rebuilt only on the first call or when the border or accent colour
            // changes.
            if (_checkImages != null && _checkImagesColors == colors)
                return;

            _checkImagesColors = colors;
            StateImageList = CheckImages();
        }
        catch (Exception ex)
        {
            Log.Debug($"[Skills] Mastery tree theme: {ex.Message}");
        }
    }

    /// <summary>
    /// Unticked and ticked boxes drawn with the theme's own colours, not the OS ones.
    /// </summary>
    private ImageList CheckImages()
    {
        _checkImages?.Dispose();
        _checkImages = new() { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };

        var off = ColorScheme.BorderColor;
        var on = ColorScheme.AccentColor;

        Bitmap Box(bool ticked)
        {
            var bmp = new Bitmap(16, 16);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);

            using var path = DrawingExtensions.CreateRoundPath(1, 1, 14, 14, 2);
            using var fill = new SolidBrush(ticked ? on : off);
            using var line = new Pen(ticked ? on : off);
            g.FillPath(fill, path);
            g.DrawPath(line, path);

            if (ticked)
            {
                using var tick = new Pen(Color.White, 2f);
                g.DrawLines(tick, [new Point(2, 7), new Point(6, 11), new Point(13, 4)]);
            }

            return bmp;
        }

        // The order matters: in a check-box tree, state image 0 is the unticked box and 1 is the
        // ticked one.
        _checkImages.Images.Add(Box(false));
        _checkImages.Images.Add(Box(true));
        return _checkImages;
    }

    /// <summary>
    /// Gives a node the icon of the chain's first skill.
    /// </summary>
    private void SetIcon(TreeNode node, SkillChain chain)
    {
        var first = chain?.First;
        if (first == null || string.IsNullOrEmpty(first.UI_IconFile))
            return;

        var key = first.UI_IconFile;
        // Icons are cached by file name, so chains sharing a file load it once.
        if (!_icons.Images.ContainsKey(key))
        {
            var icon = first.GetIcon();
            // With no icon the key stays empty, so the next expand tries again.
            if (icon == null)
                return;
            _icons.Images.Add(key, icon);
        }

        node.ImageKey = node.SelectedImageKey = key;
    }

    /// <summary>
    /// Loads the icons of a node's chain children the first time that node is opened.
    /// </summary>
    private void LoadChildIcons(TreeNode node)
    {
        foreach (TreeNode child in node.Nodes)
        {
            if (child.Tag is not SkillChain chain || !string.IsNullOrEmpty(child.ImageKey))
                continue;

            SetIcon(child, chain);
        }
    }

    /// <summary>
    /// Depth-first, parents before their children.
    /// </summary>
    private static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            yield return node;
            foreach (var descendant in AllNodes(node.Nodes))
                yield return descendant;
        }
    }

    /// <summary>
    /// A folder row is just a shortcut: ticking it ticks (or unticks) every chain under it.
    /// </summary>
    private void OnTick(object sender, TreeViewEventArgs e)
    {
        // Checked set from code arrives as Unknown; only user clicks and keys go on.
        if (_filling || e.Action == TreeViewAction.Unknown)
            return;

        _filling = true;
        try
        {
            // Every descendant follows, not just the direct children.
            foreach (var child in AllNodes(e.Node.Nodes))
                child.Checked = e.Node.Checked;

            // And the other way round: a group is only ticked when every node in it is.
            for (var group = e.Node.Parent; group != null; group = group.Parent)
                group.Checked = group.Nodes.Cast<TreeNode>().All(n => n.Checked);
        }
        finally
        {
            _filling = false;
        }

        // Only chain groups are stored; folder ticks are worked out again on every fill.
        var groups = AllNodes(Nodes)
            .Where(n => n.Checked && n.Tag is SkillChain)
            .Select(n => ((SkillChain)n.Tag).Group)
            .Distinct()
            .ToArray();

        PlayerConfig.SetArray(this._settingKey, groups, ",");
        // Each tick is written to the player config at once.
        PlayerConfig.Save();

        _changed?.Invoke();
    }
}
