/*
 * Builds a form for talking to an NPC while the bot is stopped. It picks shop or storage mode from
 * the NPC, walks the player into talk range on a background task, opens the talk through
 * ShoppingManager, and then unlocks the action buttons. Each button hands one ShoppingManager call
 * to Run, which runs it off the window thread and then rebuilds the lists. A one-second timer
 * keeps the lists current and locks the window if the game closes the talk. A quarter-second timer
 * loads icons only for the rows on screen. Background work reaches the controls only through Ui,
 * which marshals onto the window thread.
 */
using RSBot.Core;
using RSBot.Core.Client.ReferenceObjects;
using RSBot.Core.Components;
using RSBot.Core.Extensions;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Spawn;
using SDUI;
using SDUI.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Button = SDUI.Controls.Button;
using Label = SDUI.Controls.Label;
using ListView = SDUI.Controls.ListView;
using Panel = System.Windows.Forms.Panel;

namespace RSBot.Map.Views;

/// <summary>
/// Talks to an NPC: buys and sells, repairs, keeps and puts things into storage,
/// moves gold.
/// </summary>
internal sealed class NpcWindow : UIWindowBase
{
    /// <summary>How close the player has to be.</summary>
    public const double TalkRange = 15;

    /// <summary>
    /// The one window currently shown; Show closes it before making a new one, and FormClosing
    /// clears it.
    /// </summary>
    private static NpcWindow _open;

    /// <summary>
    /// Looks up localized text under the "RSBot.Map" section, returning the fallback when the key
    /// has no entry.
    /// </summary>
    private static string L(string key, string fallback) => LanguageManager.GetLangBySpecificKey("RSBot.Map", key, fallback);

    private readonly SpawnedNpcNpc _npc;
    private readonly ShoppingManager.NpcWindowKind _kind;
    /// <summary>
    /// True for a smith NPC, which adds the "Repair all" button in shop mode.
    /// </summary>
    private readonly bool _smith;

    private readonly Label _status = new() { ApplyGradient = false, Dock = DockStyle.Fill, AutoEllipsis = true };
    private readonly ListView _left = NewList();
    private readonly ListView _right = NewList();
    /// <summary>
    /// Used for both buying and selling; Sell clamps it to the selected stack.
    /// </summary>
    private readonly NumUpDown _amount = new() { Minimum = 1, Maximum = 100000, Value = 1, Width = 90 };
    private readonly NumUpDown _gold = new() { Minimum = 0, Maximum = 99_999_999_999, Value = 0, Width = 150 };
    private readonly Label _goldLabel = new() { ApplyGradient = false, AutoSize = true };

    /// <summary>
    /// Every button made by AddAction, so SetBusy can enable or disable them together.
    /// </summary>
    private readonly List<Control> _actions = [];
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer _icons = new() { Interval = 250 };

    /// <summary>
    /// Filled in Open for shop NPCs only; FillLeftShop turns each entry into a row.
    /// </summary>
    private List<RefShopGood> _goods = [];
    /// <summary>
    /// Both flags are written on background tasks and read on the window thread.
    /// </summary>
    private volatile bool _busy;
    private volatile bool _opened;

    private NpcWindow(SpawnedNpcNpc npc, ShoppingManager.NpcWindowKind kind)
    {
        _npc = npc;
        _kind = kind;
        _smith = ShoppingManager.IsSmithNpc(npc);

        Text = npc.Record.GetRealName();
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        MinimumSize = new Size(760, 480);
        ClientSize = new Size(860, 560);
        BackColor = ColorScheme.BackColor;
        ForeColor = ColorScheme.ForeColor;
        Padding = new Padding(10);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        // The gold row gets zero height in shop mode, so its empty panel takes no space.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, kind == ShoppingManager.NpcWindowKind.Shop ? 0 : 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));

        // Shop: the goods (left) and the inventory (right).
        // Storage: the inventory (left) and the storage (right).
        bool shop = kind == ShoppingManager.NpcWindowKind.Shop;
        layout.Controls.Add(Title(shop ? L("NpcShopGoods", "Shop") : L("NpcInventory", "Inventory")), 0, 0);
        layout.Controls.Add(Title(shop ? L("NpcInventory", "Inventory") : kind == ShoppingManager.NpcWindowKind.Guild ? L("NpcGuildStorage", "Guild storage") : L("NpcStorage", "Storage")), 1, 0);

        if (shop)
        {
            _left.Columns.Add(L("NpcColumnItem", "Item"), 260);
            _left.Columns.Add(L("NpcColumnTab", "Tab"), 120);
        }
        else
        {
            _left.Columns.Add(L("NpcColumnItem", "Item"), 300);
            _left.Columns.Add(L("NpcColumnAmount", "Amount"), 80);
        }
        _right.Columns.Add(L("NpcColumnItem", "Item"), 300);
        _right.Columns.Add(L("NpcColumnAmount", "Amount"), 80);

        layout.Controls.Add(_left, 0, 1);
        layout.Controls.Add(_right, 1, 1);

        var leftActions = Row();
        var rightActions = Row();
        if (shop)
        {
            leftActions.Controls.Add(Small(L("NpcAmount", "Amount:")));
            leftActions.Controls.Add(_amount);
            leftActions.Controls.Add(AddAction(L("NpcBuy", "Buy"), Buy));
            rightActions.Controls.Add(AddAction(L("NpcSell", "Sell"), Sell));
            if (_smith)
                rightActions.Controls.Add(AddAction(L("NpcRepair", "Repair all"), Repair));
        }
        else
        {
            leftActions.Controls.Add(AddAction(L("NpcPutIn", "Put in >"), PutIn));
            rightActions.Controls.Add(AddAction(L("NpcTakeOut", "< Take out"), TakeOut));
            rightActions.Controls.Add(AddAction(L("NpcSort", "Sort"), Sort));
        }
        layout.Controls.Add(leftActions, 0, 2);
        layout.Controls.Add(rightActions, 1, 2);

        var goldRow = Row();
        if (!shop)
        {
            goldRow.Controls.Add(_goldLabel);
            goldRow.Controls.Add(_gold);
            goldRow.Controls.Add(AddAction(L("NpcDeposit", "Deposit"), () => Gold(true)));
            goldRow.Controls.Add(AddAction(L("NpcWithdraw", "Withdraw"), () => Gold(false)));
        }
        layout.Controls.Add(goldRow, 0, 3);
        layout.SetColumnSpan(goldRow, 2);

        layout.Controls.Add(_status, 0, 4);
        layout.SetColumnSpan(_status, 2);

        Controls.Add(layout);

        // The title bar and the close button
        var header = new Panel { Dock = DockStyle.Top, Height = 34 };
        var caption = new Label
        {
            ApplyGradient = false,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
            Text = Text,
            TextAlign = ContentAlignment.MiddleLeft
        };
        var close = new Button { Dock = DockStyle.Right, Text = "✕", Width = 40 };
        close.Click += (_, _) => Close();
        caption.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) DragForm(Handle); };
        header.Controls.Add(caption);
        header.Controls.Add(close);
        Controls.Add(header);

        // Double-clicking a row does the same as that side's main button.
        _left.DoubleClick += (_, _) => (shop ? (Action)Buy : PutIn)();
        _right.DoubleClick += (_, _) => (shop ? (Action)Sell : TakeOut)();
        _refresh.Tick += (_, _) => RefreshLists();

        // The icons of the rows that are on screen, and of nothing else.
        _left.SmallImageList = ListViewExtensions.StaticItemsImageList;
        _right.SmallImageList = ListViewExtensions.StaticItemsImageList;
        _icons.Tick += (_, _) => { LoadVisibleIcons(_left); LoadVisibleIcons(_right); };
        _icons.Start();
        // Only the icon timer is disposed here; the refresh timer is stopped in FormClosing.
        FormClosed += (_, _) => _icons.Dispose();

        // Open walks and waits, so it runs on the thread pool and must not touch controls except
        // through Ui.
        Shown += (_, _) => Task.Run(Open);
        FormClosing += (_, _) =>
        {
            _refresh.Stop();
            // Cleared before the background close, so a new Show does not close this window again.
            _open = null;
            Task.Run(() =>
            {
                try
                {
                    // Runs on a background task so closing the form does not wait on the game
                    // talk.
                    ShoppingManager.CloseWindow();
                }
                catch (Exception ex)
                {
                    Log.Debug($"[NPC] closing the talk: {ex.Message}");
                }
            });
        };
        // Actions stay locked until Open succeeds. AddAction has already registered every button
        // by this point, so SetBusy reaches them all.
        SetBusy(true);
    }

    /// <summary>Opens the window for a talkable NPC, or tells why it cannot be used.</summary>
    public static void Show(Control owner, SpawnedNpcNpc npc)
    {
        if (npc?.Record == null)
            return;
        // Opening is refused while the bot runs.
        if (Kernel.Bot?.Running == true)
        {
            Log.Warn("[NPC] Only while the bot is stopped.");
            return;
        }

        ShoppingManager.NpcWindowKind kind;
        // Checks run in order: storage, then guild storage, then shop. A smith with no shop still
        // opens in shop mode.
        if (ShoppingManager.IsStorageNpc(npc))
            kind = ShoppingManager.NpcWindowKind.Storage;
        else if (ShoppingManager.IsGuildStorageNpc(npc))
            kind = ShoppingManager.NpcWindowKind.Guild;
        else if (ShoppingManager.IsShopNpc(npc) || ShoppingManager.IsSmithNpc(npc))
            kind = ShoppingManager.NpcWindowKind.Shop;
        else
        {
            Log.Warn($"[NPC] {npc.Record.GetRealName()}: no shop or storage.");
            return;
        }

        // Closing the previous window runs its FormClosing synchronously, which clears _open
        // before it is reassigned here.
        _open?.Close();
        _open = new NpcWindow(npc, kind);
        _open.Show(owner?.FindForm());
    }

    /// <summary>
    /// Uses the same tests as Show but ignores whether the bot is running.
    /// </summary>
    public static bool CanTalk(SpawnedNpcNpc npc) =>
        ShoppingManager.IsStorageNpc(npc) ||
        ShoppingManager.IsGuildStorageNpc(npc) ||
        ShoppingManager.IsShopNpc(npc) ||
        ShoppingManager.IsSmithNpc(npc);

    // --- Opening and walking ----------------------------------------------------

    private void Open()
    {
        try
        {
            // Runs on a background task; each Status call posts its text to the window thread.
            Status(L("NpcWalking", "Walking to the NPC..."));
            string error = WalkTo();
            if (error != null)
            {
                Status(string.Format(L("NpcNotReached", "The NPC was not reached: {0}"), error));
                return;
            }

            Status(L("NpcOpening", "Opening..."));
            // OpenWindow returns null on success or an error text otherwise.
            error = ShoppingManager.OpenWindow(_npc, _kind);
            if (error != null)
            {
                Status(string.Format(L("NpcNotOpened", "Not opened: {0}"), error));
                return;
            }
            // A window closed during the walk or the open sent its close request before there was
            // a talk to close, so the talk is closed here.
            if (IsDisposed)
            {
                ShoppingManager.CloseWindow();
                return;
            }

            // Shop goods come from reference data keyed by the NPC code name. A missing group
            // gives an empty list.
            if (_kind == ShoppingManager.NpcWindowKind.Shop)
            {
                var group = Core.Game.ReferenceManager.GetRefShopGroup(_npc.Record.CodeName);
                _goods = group == null ? [] : Core.Game.ReferenceManager.GetRefShopGoods(group);
            }

            // Set before the lists are filled, so RefreshLists can detect a talk closed from the
            // game and Run accepts actions.
            _opened = true;
            Ui(() =>
            {
                FillLeftShop();
                RefreshLists();
                _refresh.Start();
                SetBusy(false);
            });
            Status(L("NpcReady", "Ready."));
        }
        catch (Exception ex)
        {
            Status(ex.Message);
        }
    }

    private string WalkTo()
    {
        var target = _npc.Movement.Source;
        // Already in range: no walking is needed.
        if (target.DistanceToPlayer() <= TalkRange)
            return null;

        var player = Core.Game.Player.Movement.Source;
        // For a nearby NPC with no static collision in between, the player moves straight toward
        // it. Otherwise PointWalk plans a route.
        if (target.DistanceToPlayer() < 140.0 && !player.HasCollisionBetween(target, NavMeshApi.NavMeshRaycastType.StaticCollision))
        {
            double distance = player.DistanceTo(target);
            // Stops 8 short of the NPC along the straight line: with distance 100, fraction is
            // 0.92, so the point is 92 along.
            float fraction = (float)((distance - 8.0) / distance);
            var point = new Position(player.X + (target.X - player.X) * fraction, player.Y + (target.Y - player.Y) * fraction, player.Region) { ZOffset = player.ZOffset };
            Core.Game.Player.MoveTo(point, true, 0, 3000);
        }
        else
        {
            // A non-null result is PointWalk's reason for not starting and becomes the status
            // error.
            string error = PointWalk.Start(target.X, target.Y);
            if (error != null)
                return error;

            // Polls every 300 ms until the walk ends, the window is closed, or the player is
            // within 10. The walker is then stopped if it is still running.
            while (PointWalk.Running && !IsDisposed && target.DistanceToPlayer() > 10.0)
                Thread.Sleep(300);
            if (PointWalk.Running)
                PointWalk.Stop();
        }

        // Success is judged only by the final distance: for example, 23.6 away gives "24 m away".
        return target.DistanceToPlayer() <= TalkRange ? null : $"{target.DistanceToPlayer():0} m away";
    }

    // --- The windows ------------------------------------------------------------

    private InventoryItem SelectedItem(ListView list) =>
        list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag as InventoryItem;

    private void Buy()
    {
        // Shop rows carry the RefShopGood in Tag, set in FillLeftShop.
        if (_left.SelectedItems.Count == 0 || _left.SelectedItems[0].Tag is not RefShopGood good)
            return;

        // Read on the window thread before Run hands the work to a background task.
        int amount = (int)_amount.Value;
        Run(L("NpcBuying", "Buying..."), () => ShoppingManager.WindowBuy(good, amount));
    }

    private void Sell()
    {
        var item = SelectedItem(_right);
        if (item == null)
            return;

        // Sells at most the stack size: a stack of 50 with 200 chosen sells 50. A result of 0
        // falls back to the whole stack.
        ushort amount = (ushort)Math.Min(item.Amount, (int)_amount.Value);
        if (amount == 0)
            amount = item.Amount;

        Run(L("NpcSelling", "Selling..."), () => ShoppingManager.WindowSell(item, amount));
    }

    private void Repair() =>
        Run(L("NpcRepairing", "Repairing..."), ShoppingManager.WindowRepair);

    private void PutIn()
    {
        var item = SelectedItem(_left);
        if (item != null)
            Run(L("NpcPuttingIn", "Putting in..."), () => ShoppingManager.WindowStore(item));
    }

    private void TakeOut()
    {
        var item = SelectedItem(_right);
        if (item != null)
            Run(L("NpcTakingOut", "Taking out..."), () => ShoppingManager.WindowTake(item));
    }

    private void Sort() => Run(L("NpcSorting", "Sorting..."), ShoppingManager.WindowSort);

    private void Gold(bool deposit)
    {
        // The decimal control value is cast to ulong; the control's minimum of 0 keeps it
        // non-negative.
        ulong amount = (ulong)_gold.Value;
        Run(L("NpcGoldMoving", "Moving gold..."), () => ShoppingManager.WindowGold(deposit, amount));
    }

    /// <summary>Runs the action in the background, and says what happened.</summary>
    private void Run(string doing, Func<string> action)
    {
        // Ignores clicks while another action runs or before the talk is open.
        if (_busy || !_opened)
            return;

        SetBusy(true);
        Status(doing);
        Task.Run(() =>
        {
            string error;
            try
            {
                // Each ShoppingManager action returns null on success or an error text. A thrown
                // exception is reported the same way, through its message.
                error = action();
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            Status(error == null ? L("NpcDone", "Done.") : string.Format(L("NpcFailed", "Not done: {0}"), error));
            // The lists are refreshed whether or not the action succeeded, and the buttons are
            // unlocked afterwards.
            Ui(() =>
            {
                RefreshLists();
                SetBusy(false);
            });
        });
    }

    // --- Lists ------------------------------------------------------------------

    private void FillLeftShop()
    {
        if (_kind != ShoppingManager.NpcWindowKind.Shop)
            return;

        _left.BeginUpdate();
        _left.Items.Clear();
        foreach (var good in _goods)
        {
            // A good points to a package item, which points to the actual item. Goods whose chain
            // does not resolve are left out.
            var scrap = Core.Game.ReferenceManager.GetRefPackageItem(good.RefPackageItemCodeName);
            var item = scrap == null ? null : Core.Game.ReferenceManager.GetRefItem(scrap.RefItemCodeName);
            if (item == null)
                continue;

            var row = new ListViewItem(item.GetRealName()) { Tag = good };
            row.SubItems.Add(good.RefTabCodeName ?? string.Empty);
            _left.Items.Add(row);
        }
        _left.EndUpdate();
    }

    private void RefreshLists()
    {
        // The refresh timer can still tick after disposal or before the player exists.
        if (IsDisposed || Core.Game.Player == null)
            return;

        // Closed from the game itself: say so, and lock the actions.
        if (_opened && ShoppingManager.WindowNpc == null)
        {
            Status(L("NpcClosedElsewhere", "The talk is closed."));
            _refresh.Stop();
            SetBusy(true);
            return;
        }

        // Takes every item from the inventory's normal part; the predicate filters nothing.
        var inventory = Core.Game.Player.Inventory.GetNormalPartItems(_ => true);
        if (_kind == ShoppingManager.NpcWindowKind.Shop)
        {
            Fill(_right, inventory);
            return;
        }

        Fill(_left, inventory);
        var storage = _kind == ShoppingManager.NpcWindowKind.Guild ? Core.Game.Player.GuildStorage : Core.Game.Player.Storage;
        // A missing storage shows as an empty list rather than failing.
        Fill(_right, storage?.GetItems(_ => true) ?? []);
        // Shows the player's gold, then the storage gold, which reads 0 when no storage is loaded.
        _goldLabel.Text = string.Format(L("NpcGoldLine", "Gold: {0:N0}  /  {1:N0}"), Core.Game.Player.Gold, storage?.Gold ?? 0);
    }

    private static void Fill(ListView list, IEnumerable<InventoryItem> items)
    {
        // Remembers the selected row by slot, or -1 if nothing is selected, so the selection
        // survives a rebuild.
        int selected = list.SelectedItems.Count == 0 ? -1 : (list.SelectedItems[0].Tag as InventoryItem)?.Slot ?? -1;
        var ordered = items.Where(i => i?.Record != null).OrderBy(i => i.Slot).ToList();
        // A signature of slot, item ID and amount per item, for example "3:100:5|7:200:1". The
        // list's Tag keeps the last one.
        string signature = string.Join("|", ordered.Select(i => $"{i.Slot}:{i.Record.ID}:{i.Amount}"));
        // An unchanged signature skips the rebuild, so the one-second refresh does not reset
        // scrolling or selection.
        if (Equals(list.Tag, signature))
            return;

        list.Tag = signature;
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var item in ordered)
        {
            var row = new ListViewItem(item.Record.GetRealName()) { Tag = item };
            row.SubItems.Add(item.Amount.ToString());
            list.Items.Add(row);

            if (item.Slot == selected)
                row.Selected = true;
        }
        list.EndUpdate();
    }

    /// <summary>Fetches the icons of the rows that are on screen.</summary>
    private static void LoadVisibleIcons(ListView list)
    {
        // Called by the 250 ms timer, which ticks before the lists are filled and may tick during
        // closing.
        if (list.Items.Count == 0 || list.IsDisposed)
            return;

        try
        {
            int first = list.TopItem?.Index ?? 0;
            // Max with 1 keeps the division safe if a row reports zero height.
            int h = Math.Max(1, list.GetItemRect(first).Height);
            // Covers the rows that fit on screen plus one. With the top row 10, a 300-high area
            // and 20-high rows, rows 10 to 26 are checked, capped at the last item.
            int visible = Math.Min(list.Items.Count - 1, first + (list.ClientSize.Height / h) + 1);

            int done = 0;
            // At most 20 icons are loaded per tick; the rest wait for the next tick.
            for (int i = first; i <= visible && done < 20; i++)
            {
                var row = list.Items[i];
                // Rows that already have an image key are skipped, so each icon is requested once.
                if (!string.IsNullOrEmpty(row.ImageKey))
                    continue;

                // Inventory rows carry an InventoryItem and shop rows a RefShopGood; anything else
                // has no item.
                RefObjItem item = row.Tag is InventoryItem it ? it.Record : row.Tag is RefShopGood good ? ShopItem(good) : null;
                if (item == null)
                    row.ImageKey = " ";
                else
                {
                    row.LoadItemImage(item);
                    done++;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug($"[NPC] icons: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves a good to its item through the same package-item chain as FillLeftShop, or returns
    /// null when either lookup misses.
    /// </summary>
    private static RefObjItem ShopItem(RefShopGood good)
    {
        var scrap = Core.Game.ReferenceManager.GetRefPackageItem(good.RefPackageItemCodeName);
        return scrap == null ? null : Core.Game.ReferenceManager.GetRefItem(scrap.RefItemCodeName);
    }

    // --- Small helpers ----------------------------------------------------------

    private static ListView NewList() => new() { Dock = DockStyle.Fill, FullRowSelect = true, MultiSelect = false, HideSelection = false, View = View.Details };

    private static Label Title(string text) => new() { ApplyGradient = false, Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9.75F, FontStyle.Bold), Text = text };
    private static Label Small(string text) => new() { ApplyGradient = false, AutoSize = true, Text = text, Margin = new Padding(0, 9, 4, 0) };
    private static FlowLayoutPanel Row() => new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };

    private Control AddAction(string text, Action click)
    {
        // Every action button is registered in _actions so SetBusy can lock it.
        var button = new Button { Text = text, AutoSize = false, Size = new Size(110, 30), Margin = new Padding(0, 4, 6, 0) };
        button.Click += (_, _) => click();
        _actions.Add(button);
        return button;
    }

    /// <summary>Locks the actions while one of them runs.</summary>
    private void SetBusy(bool busy)
    {
        // Called on the window thread: from the constructor, button clicks, RefreshLists and Ui
        // callbacks.
        _busy = busy;
        foreach (var button in _actions)
            button.Enabled = !busy;
    }

    /// <summary>
    /// Safe to call from any thread, because the text change goes through Ui.
    /// </summary>
    private void Status(string text) => Ui(() => _status.Text = text);

    /// <summary>Runs on the window thread, no matter which one called.</summary>
    private void Ui(Action action)
    {
        // Actions for a closed window are dropped.
        if (IsDisposed)
            return;

        try
        {
            // From a background thread the action is queued with BeginInvoke and does not wait.
            // Errors from a window closing at the same moment are ignored.
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }
}
