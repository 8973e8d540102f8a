/*
 * The Map plugin against the game server stand-in: each kind of NPC window once, picked in the
 * plugin's view and worked through its buttons as a user does, then the rules: which NPC opens which
 * window, amounts capped to the stack, refusals, and VectorExtensions.
 */
using System.Drawing;
using System.Numerics;
using System.Windows.Forms;
using RSBot.Core;
using RSBot.Core.Components;
using RSBot.Core.Tests;
using RSBot.Core.Objects.Spawn;
using RSBot.Map.Renderer;
using RSBot.Map.Views;
using Xunit;

namespace RSBot.Map.Tests;

public class NpcWindowTests
{
    /// <summary>
    /// These display names are matched against the window's list rows and against inventory items.
    /// </summary>
    private const string Potion = "HP Recovery Potion (Small)", Scroll = "Return Scroll";
    /// <summary>
    /// The form and view are static so that one UI is shared by every test instance xUnit creates.
    /// </summary>
    private static Form _host;
    private static Control _view;

    /// <summary>
    /// xUnit builds a new instance for each test. The null check makes only the first one start the
    /// UI, while InGame with the Map assembly runs every time.
    /// </summary>
    public NpcWindowTests()
    {
        GameFixture.InGame(typeof(MapPlugin).Assembly);
        if (_host != null)
            return;
        var ready = new ManualResetEventSlim();
        // WinForms needs an STA thread with a message loop. Being a background thread, it does not
        // keep the test process alive.
        var ui = new Thread(() =>
        {
            _host = new Form { Width = 500, Height = 400 };
            _view = new MapPlugin().Start();
            _host.Controls.Add(_view);
            _host.Shown += (_, _) => ready.Set();
            Application.Run(_host);
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Waits up to 10 s for Shown. The result is not checked.
        ready.Wait(10000);
    }

    [Fact]
    public void PotionMerchantSellsAndBuysAtItsPrices()
    {
        var window = Talk("NPC_CH_POTION");
        var (gold, potions) = (Game.Player.Gold, Count(Potion));
        // A potion merchant offers no Repair all button.
        Assert.Null(OnUi(() => Buttons(window).FirstOrDefault(b => b.Text == "Repair all")));
        Assert.Equal("Done.", Act(window, "Buy", () => { Pick(window, 0, Potion); Amount(window, 5); }));
        // Buying 5 potions costs 150, which is 30 each.
        Assert.Equal((gold - 150, potions + 5), (Game.Player.Gold, Count(Potion)));
        Assert.Equal("Done.", Act(window, "Sell", () => { Pick(window, 1, Potion); Amount(window, 3); }));
        // Selling 3 returns 90, so the net change is 90 - 150 = -60 gold and 5 - 3 = +2 potions.
        Assert.Equal((gold - 60, potions + 2), (Game.Player.Gold, Count(Potion)));
        Close(window);
    }

    [Fact]
    public void SmithRepairsTheWornSword()
    {
        var window = Talk("NPC_CH_SMITH");
        var gold = Game.Player.Gold;
        Assert.Equal("Done.", Act(window, "Repair all", null));
        // Repairing the worn sword costs 500 * 40 / 100 = 200 gold.
        Assert.Equal(gold - 500 * 40 / 100, Game.Player.Gold);
        // A second repair finds nothing worn and is refused with its reason.
        Assert.Equal("Not done: Nothing to repair.", Act(window, "Repair all", null));
        Close(window);
    }

    [Theory]
    [InlineData("NPC_CH_WAREHOUSE_M", "Storage")]
    [InlineData("NPC_CH_GUILD_STORAGE", "Guild storage")]
    public void StorageKeepsItemsAndGold(string npc, string title)
    {
        var window = Talk(npc);
        // Talk has walked the player into TalkRange of the NPC.
        Assert.True(Npc(npc).Movement.Source.DistanceToPlayer() <= NpcWindow.TalkRange);
        Assert.Contains(OnUi(() => Find<Label>(window).Select(l => l.Text).ToList()), t => t == title);
        // storage is re-read on each call, so it reflects every action.
        var storage = () => title == "Storage" ? Game.Player.Storage : Game.Player.GuildStorage;

        // List 0 is picked to put items in and list 1 to take them out.
        Assert.Equal("Done.", Act(window, "Put in >", () => Pick(window, 0, Scroll)));
        Assert.Equal("Done.", Act(window, "Put in >", () => Pick(window, 0, Potion)));
        Assert.Equal(Scroll, storage().GetItemAt(0).Record.GetRealName());
        Assert.Equal("Done.", Act(window, "Sort", null));
        // Before the sort the scroll sits at slot 0 because it went in first. After Sort, the
        // potion comes first.
        Assert.Equal(new[] { Potion, Scroll }, storage().GetItems(_ => true).Select(i => i.Record.GetRealName()));
        Assert.Equal("Done.", Act(window, "< Take out", () => Pick(window, 1, Potion)));
        Assert.Equal("Done.", Act(window, "< Take out", () => Pick(window, 1, Scroll)));
        Assert.Empty(storage().GetItems(_ => true));
        Assert.True(Count(Potion) > 0 && Count(Scroll) > 0);

        var (gold, stored) = (Game.Player.Gold, storage().Gold);
        Assert.Equal("Done.", Act(window, "Deposit", () => Gold(window, 1000)));
        Assert.Equal("Done.", Act(window, "Withdraw", () => Gold(window, 400)));
        // Depositing 1000 and withdrawing 400 moves 600 from the player to storage.
        Assert.Equal((gold - 600, stored + 600), (Game.Player.Gold, storage().Gold));
        Assert.Equal("Not done: Not enough gold.", Act(window, "Withdraw", () => Gold(window, 1_000_000)));
        Close(window);
    }

    [Theory]
    [InlineData("NPC_CH_POTION", true, false, false, false)]
    [InlineData("NPC_CH_SMITH", true, true, false, false)]
    [InlineData("NPC_CH_WAREHOUSE_M", false, false, true, false)]
    [InlineData("NPC_CH_GUILD_STORAGE", false, false, false, true)]
    [InlineData("CHAR_CH_MAN_ADVENTURER", false, false, false, false)]
    public void EachNpcOffersItsWindow(string code, bool shop, bool smith, bool storage, bool guild)
    {
        // The NPC is built from reference data only, not spawned. CanTalk is expected to equal
        // shop, storage or guild, and every smith row here is also a shop.
        var npc = new SpawnedNpcNpc { Record = Game.ReferenceManager.CharacterData.Values.First(r => r.CodeName == code) };
        Assert.Equal((shop, smith, storage, guild, shop || storage || guild),
            (ShoppingManager.IsShopNpc(npc), ShoppingManager.IsSmithNpc(npc), ShoppingManager.IsStorageNpc(npc),
                ShoppingManager.IsGuildStorageNpc(npc), NpcWindow.CanTalk(npc)));
    }

    [Fact]
    public void AmountsAreCappedToTheStack()
    {
        var window = Talk("NPC_CH_POTION");
        var (gold, potions) = (Game.Player.Gold, Count(Potion));
        Assert.Equal("Done.", Act(window, "Buy", () => { Pick(window, 0, Potion); Amount(window, 80); }));
        // A request for 80 is cut to a stack of 50, which costs 50 * 30 = 1500.
        Assert.Equal((gold - 50 * 30, potions + 50), (Game.Player.Gold, Count(Potion)));
        var stack = Game.Player.Inventory.GetItems(i => i.Record.GetRealName() == Potion)[0];
        // A request to sell 999 sells only the first stack. Its slot empties and gold rises by its
        // amount times 30.
        Assert.Equal("Done.", Act(window, "Sell", () => { Pick(window, 1, Potion); Amount(window, 999); }));
        Assert.Null(Game.Player.Inventory.GetItemAt(stack.Slot));
        Assert.Equal(gold - 50 * 30 + stack.Amount * 30UL, Game.Player.Gold);
        Close(window);
    }

    [Fact]
    public void AnNpcOutOfReachIsRefused()
    {
        // The first NPC further than 30 m away. OpenWindow returns the refusal text and sets no
        // window NPC.
        var far = SpawnManager.GetEntities<SpawnedNpcNpc>().First(n => n.Movement.Source.DistanceToPlayer() > 30);
        Assert.Equal("The NPC is too far away.", ShoppingManager.OpenWindow(far, ShoppingManager.NpcWindowKind.Shop));
        Assert.Null(ShoppingManager.WindowNpc);
    }

    [Fact]
    public void AWindowClosedDuringTheWalkOpensNoTalk()
    {
        // The farthest talkable NPC is chosen so that the walk takes long enough for the window to
        // close first.
        var far = SpawnManager.GetEntities<SpawnedNpcNpc>().Where(NpcWindow.CanTalk).OrderBy(n => n.Movement.Source.DistanceToPlayer()).Last();
        Talk(far.Record.CodeName, close: true);
        GameFixture.Until(() => far.Movement.Source.DistanceToPlayer() <= NpcWindow.TalkRange);
        // After arrival it waits 1 s more to catch a talk that would come late.
        Thread.Sleep(1000);
        Assert.Null(ShoppingManager.WindowNpc);
    }

    [Fact]
    public void Vector3DropsTheHeight() => Assert.Equal(new PointF(1, 3), new Vector3(1, 2, 3).ToPointF());

    // --- The user's side: the plugin's view and the NPC window ----------------------------------

    private static SpawnedNpcNpc Npc(string code) => SpawnManager.GetEntities<SpawnedNpcNpc>().First(n => n.Record.CodeName == code);

    private static int Count(string name) => Game.Player.Inventory.GetItems(i => i.Record.GetRealName() == name).Sum(i => i.Amount);

    /// <summary>Picks the NPC in the view, clicks Talk and waits until the window is ready, or
    /// closes the window at once.</summary>
    private static NpcWindow Talk(string code, bool close = false)
    {
        var name = Npc(code).Record.GetRealName();
        // Waits until the view's NPC list shows the name, since spawns reach it asynchronously.
        GameFixture.Until(() => OnUi(() => Find<ListView>(_view).Single().Items.Cast<ListViewItem>().Any(r => r.Text == name)));
        var window = OnUi(() =>
        {
            Find<ListView>(_view).Single().Items.Cast<ListViewItem>().First(r => r.Text == name).Selected = true;
            Buttons(_view).Single(b => b.Text == "Talk").PerformClick();
            // Exactly one NpcWindow must be open once Talk is clicked.
            var opened = Application.OpenForms.OfType<NpcWindow>().Single();
            if (close)
                opened.BeginInvoke(opened.Close);
            return opened;
        });
        if (!close)
            GameFixture.Until(() => OnUi(() => Find<Label>(window).Any(l => l.Text == "Ready.")), 15000);
        return window;
    }

    /// <summary>Sets the window up, clicks the button and waits for what the window says.</summary>
    private static string Act(NpcWindow window, string button, Action setup)
    {
        // Setup and click run on the UI thread. The 0 exists only because OnUi needs a result.
        OnUi(() =>
        {
            setup?.Invoke();
            Buttons(window).Single(b => b.Text == button).PerformClick();
            return 0;
        });
        string said = null;
        // The lists are refreshed and the buttons unlocked after the window says it.
        GameFixture.Until(() => (said = OnUi(() => Buttons(window).All(b => b.Enabled) ? Find<Label>(window).Select(l => l.Text)
            .FirstOrDefault(t => t == "Done." || t.StartsWith("Not done: ")) : null)) != null);
        return said;
    }

    private static void Close(NpcWindow window)
    {
        OnUi(() => { window.Close(); return 0; });
        // Waits until the manager has cleared WindowNpc, so the next Talk starts from no window.
        GameFixture.Until(() => ShoppingManager.WindowNpc == null);
    }

    private static void Pick(NpcWindow window, int list, string name)
        => Find<ListView>(window).ElementAt(list).Items.Cast<ListViewItem>().First(r => r.Text == name).Selected = true;

    /// <summary>
    /// The single NumericUpDown serves both item amounts and gold, which is why Gold calls Amount.
    /// </summary>
    private static void Amount(NpcWindow window, int amount) => Find<NumericUpDown>(window).Single().Value = amount;

    private static void Gold(NpcWindow window, int amount) => Amount(window, amount);

    private static IEnumerable<Button> Buttons(Control root) => Find<Button>(root);

    /// <summary>
    /// Searches depth-first through all descendants in Controls order. The list indexes used by
    /// Pick follow this order.
    /// </summary>
    private static IEnumerable<T> Find<T>(Control root) where T : Control
        => root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : []).Concat(Find<T>(c)));

    /// <summary>
    /// Invoke on the host runs the action on the UI thread and blocks until it returns.
    /// </summary>
    private static T OnUi<T>(Func<T> action) => (T)_host.Invoke(action);
}
