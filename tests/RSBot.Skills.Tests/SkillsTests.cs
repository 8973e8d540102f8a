/*
 * The Skills plugin against the game server stand-in: each part once as the bot uses it (the
 * plugin started, a character loading with chains ticked, the mastery button, the town walk's step
 * at a potion merchant), then the rules of the skill tree and of the skill down.
 */
using System.Reflection;
using RSBot.Core;
using RSBot.Core.Components;
using RSBot.Core.Network;
using RSBot.Core.Objects.Skill;
using RSBot.Core.Tests;
using RSBot.Skills.Components;
using RSBot.Skills.Views;
using Xunit;

namespace RSBot.Skills.Tests;

/// <summary>Drops the learn requests while set: requests the server never answers.</summary>
public sealed class LostLearnHook : IPacketHook
{
    /// <summary>
    /// Set and cleared by the test while ReplacePacket reads it; volatile makes each read see the
    /// latest write.
    /// </summary>
    public static volatile bool Dropping;
    public ushort Opcode => 0x70A1;
    public PacketDestination Destination => PacketDestination.Server;
    /// <summary>
    /// Returning null instead of the packet is what drops it, so no learn request reaches the
    /// server and no reply can come.
    /// </summary>
    public Packet ReplacePacket(Packet packet) => Dropping ? null : packet;
}

public class SkillsTests
{
    /// <summary>
    /// Given as a literal key; Login blanks it along with the SkillTree keys before each login.
    /// </summary>
    private const string BotStopped = "RSBot.Skills.checkLearnMasteryBotStopped";
    /// <summary>
    /// Every key a test may set, each reset to an empty string by Login so one test's ticks don't
    /// carry into the next; the array also serves as the lock object in the constructor.
    /// </summary>
    private static readonly string[] Keys = [SkillTree.LearnSkillsEnabledKey, BotStopped, SkillTree.LearnSkillsKey,
        SkillTree.SkillDownEnabledKey, SkillTree.SkillDownMasteryKey, SkillTree.RemoveSkillsKey];
    /// <summary>
    /// Every line the log writes, collected from the Written event; Logged reads it while the
    /// handler may add to it, hence the lock on both sides.
    /// </summary>
    private static readonly List<string> Lines = new();
    /// <summary>
    /// xUnit builds a new SkillsTests for each test, so this static field lets the fixture and
    /// plugin start only once for all of them.
    /// </summary>
    private static Main _view;

    public SkillsTests()
    {
        // The lock and null check make setup run once even if instances are built at the same
        // time; without them the handler would be added again and every line recorded twice.
        lock (Keys)
        {
            if (_view != null)
                return;
            // Subscribed before the game starts, so lines logged while entering the game are
            // captured too.
            Log.Written += (_, line) => { lock (Lines) Lines.Add(line); };
            GameFixture.InGame(typeof(SkillsPlugin).Assembly, typeof(SkillsTests).Assembly);
            _view = (Main)new SkillsPlugin().Start();
        }
    }

    /// <summary>
    /// Reads and writes of this character take the World lock, as Login does.
    /// </summary>
    private static GameServer.CharacterState World => GameFixture.Server.World.Characters[0];

    /// <summary>The world's character as world.json has it, then changed; the settings saved; the character loaded anew.</summary>
    private static void Login(Action<GameServer.CharacterState> change, params (string Key, object Value)[] config)
    {
        // Blanking every known key before applying this test's settings means a tick left by an
        // earlier test can't start learning or skill down; Save comes before reconnecting so the
        // reloaded character sees them.
        foreach (var key in Keys)
            PlayerConfig.Set(key, string.Empty);
        foreach (var (key, value) in config)
            PlayerConfig.Set(key, value);
        PlayerConfig.Save();
        // The server's character is reset to one baseline: 400 points, skills 101, 202 and 211,
        // masteries at 10, 2 and 0, every ITEM_QSP item removed and 57 hearts in slot 20; change
        // then edits it per test.
        lock (GameFixture.Server.World)
        {
            var c = World;
            c.SkillPoints = 400;
            c.Skills = [101, 202, 211];
            c.Masteries = [new() { Id = 257, Value = 10 }, new() { Id = 258, Value = 2 }, new() { Id = 259, Value = 0 }];
            c.Inventory.RemoveAll(i => i.Code.StartsWith("ITEM_QSP"));
            c.Inventory.Add(new GameServer.Item { Slot = 20, Code = SkillDown.HeartCode, Amount = 57 });
            change(c);
        }
        // Disconnecting and waiting for Game.Ready to drop before InGame forces a fresh load from
        // the reset world instead of keeping the bot's current state.
        GameConnection.Disconnect();
        GameFixture.Until(() => !Game.Ready);
        GameFixture.InGame();
        Thread.Sleep(300); // the plugin's learn run on entering the game is over
    }

    /// <summary>The bot's character with these skills and masteries, not the server's.</summary>
    private static void Have(uint[] skills, params (uint Id, byte Level)[] masteries)
    {
        // Changes only the bot's lists and leaves the server's world alone, so rules like grouping
        // and MasteryAllows run without a login.
        var s = Game.Player.Skills;
        s.KnownSkills.Clear();
        s.KnownSkills.AddRange(skills.Select(id => new SkillInfo(id)));
        s.Masteries.Clear();
        s.Masteries.AddRange(masteries.Select(m => new MasteryInfo(m.Id, m.Level)));
    }

    /// <summary>
    /// Sums amounts over every normal inventory stack with that code name; stacks without a record
    /// never match, through the null-conditional.
    /// </summary>
    private static int Count(string code) => Game.Player.Inventory.GetNormalPartItems(i => i.Record?.CodeName == code).Sum(i => i.Amount);
    private static bool Logged(string text) { lock (Lines) return Lines.Any(l => l.Contains(text)); }
    /// <summary>
    /// Calls a private static parameterless SkillDown method by name through reflection; a missing
    /// name fails as a NullReferenceException because of the null-forgiving operator.
    /// </summary>
    private static T Call<T>(string name) => (T)typeof(SkillDown).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

    [Fact]
    public void TickedChainIsLearnedWhenTheCharacterLoadsUntilTheSkillPointsRunOut()
    {
        // Learning on, bot stopped and one chain ticked; the test calls no learner itself, so the
        // learning comes from the run when the character loads.
        Login(_ => { }, (SkillTree.LearnSkillsEnabledKey, true), (BotStopped, true), (SkillTree.LearnSkillsKey, "SKILL_CH_SWORD_SMASH_A"));

        // Skill 103 taking 101's place shows the chain was raised; the sleep lets further attempts
        // finish, and points falling from 400 to 150 with the chain at lv.3 show the run stopped
        // when points ran out.
        GameFixture.Until(() => Game.Player.Skills.KnownSkills.Any(s => s.Id == 103), 10000);
        Thread.Sleep(1500);
        Assert.Equal(150u, Game.Player.SkillPoints);
        Assert.Equal(new uint[] { 103, 202, 211 }, Game.Player.Skills.KnownSkills.Select(s => s.Id).OrderBy(i => i));
        lock (GameFixture.Server.World)
            Assert.Equal(new uint[] { 103, 202, 211 }, World.Skills.OrderBy(i => i));
        Assert.True(Logged("Auto. learned skill [Smashing Blade lv.3]"));
    }

    [Fact]
    public void MasteryButtonLearnsOneLevelOfThePickedMastery()
    {
        Login(_ => { });
        // The entry is found by its displayed text, so this depends on how the view formats
        // mastery name and level.
        _view.ComboMastery.SelectedItem = _view.ComboMastery.Items.Cast<object>().Single(i => i.ToString() == "Pacheon (Bow) Lv 0");

        _view.LearnMasteryLevel();

        // Waits for the bot's level and its points, 400 to 390, then checks the server's world to
        // confirm the request reached it.
        GameFixture.Until(() => Game.Player.Skills.Masteries.Single(m => m.Id == 259).Level == 1);
        GameFixture.Until(() => Game.Player.SkillPoints == 390);
        lock (GameFixture.Server.World)
            Assert.Equal(1, World.Masteries.Single(m => m.Id == 259).Value);
    }

    [Fact]
    public void PotionMerchantTurnsHeartsIntoPotionsThatTakeTheTickedSkillsAndTheirMasteryDown()
    {
        Login(_ => { }, (SkillTree.SkillDownEnabledKey, true), (SkillTree.SkillDownMasteryKey, true),
            (SkillTree.RemoveSkillsKey, "SKILL_CH_SPEAR_PIERCE,SKILL_CH_SPEAR_SPIN"));

        // No waits follow, so the assertions rely on the merchant step being finished when AtNpc
        // returns.
        TownNpcHooks.AtNpc("NPC_CH_POTION");

        Assert.True(Logged("Quest talk done: hearts 57 → 7, potions 0 → 5."));
        Assert.True(Logged("[Piercing Spear lv.2] taken down."));
        Assert.True(Logged("Mastery [Heuksal (Spear)] lowered from lv.2 to lv.0."));
        Assert.Equal([101u], Game.Player.Skills.KnownSkills.Select(s => s.Id));
        Assert.Equal(0, Game.Player.Skills.Masteries.Single(m => m.Id == 258).Level);
        Assert.Equal((7, 0), (Count(SkillDown.HeartCode), Count(SkillDown.PotionCode)));
        // All ITEM_QSP items on the server summing to 7 agrees with the bot's 7 hearts and no
        // potions left.
        lock (GameFixture.Server.World)
            Assert.Equal((101u, 7), (World.Skills.Single(), World.Inventory.Where(i => i.Code.StartsWith("ITEM_QSP")).Sum(i => i.Amount)));
    }

    [Fact]
    public void GroupsAreOrderedByTabPageAndColumnAndNamedByTheirTranslation()
    {
        Have([], (257, 10), (258, 2), (259, 0));
        // Groups for mastery 257 from the reference data, with the player's levels as Have set
        // them.
        var groups = SkillTree.GroupsOf(257);

        // the group of column-255 skills only (SKILL_CH_SWORD_PASSIVE) is left out
        Assert.Equal(["Smash", "Guard", "One-hand Lord"], groups.Select(g => g.Name));
        Assert.Equal(["SKILL_CH_SWORD_SMASH_A", "SKILL_CH_SWORD_SMASH_B"], groups[0].Chains.Select(c => c.Group));
        Assert.Equal([1, 2, 3, 4, 5], groups[0].Chains[0].Levels.Select(l => (int)l.Basic_Level));
        // no translation of the group: the first skill's name
        Assert.Equal("Arrow Call", SkillTree.GroupsOf(259).Single().Name);
    }

    [Theory]
    [InlineData(5, 2, true)]
    [InlineData(4, 2, false)]
    [InlineData(5, 1, false)]
    [InlineData(5, 0, false)]
    public void MasteryAllowsOnlyWithBothMasteriesAtTheirLevels(byte blade, byte spear, bool allowed)
    {
        // Both masteries at or above the need allow skill 122; one level short in either refuses
        // it.
        Have([], (257, blade), (258, spear));
        // Steel Guard lv.2 needs Bicheon lv.5 and Heuksal lv.2; lv.1 needs no second mastery
        Assert.Equal(allowed, SkillTree.MasteryAllows(Game.ReferenceManager.GetRefSkill(122)));
        // Skill 121 depends on the first mastery alone, so it is allowed whenever blade is at
        // least 2, here in every case.
        Assert.Equal(blade >= 2, SkillTree.MasteryAllows(Game.ReferenceManager.GetRefSkill(121)));
    }

    [Fact]
    public void RefusedLearnIsNotTriedAgainForAWhile()
    {
        // No chain is ticked at login, so the entry run learns nothing; the 10 points are then set
        // only on the server, which refuses while the bot still counts 400.
        Login(_ => { }, (SkillTree.LearnSkillsEnabledKey, true), (BotStopped, true));
        lock (GameFixture.Server.World)
            World.SkillPoints = 10;
        PlayerConfig.Set(SkillTree.LearnSkillsKey, "SKILL_CH_SWORD_GUARDA");

        // The second call has to find the refused skill held back and log that nothing can be
        // learned, instead of sending the request again.
        SkillTree.LearnChosen();
        SkillTree.LearnChosen();

        Assert.True(Logged("Learning [Steel Guard lv.1] was refused; tried again in 10 minutes."));
        Assert.True(Logged("No chosen skill to learn now: Steel Guard lv.1: refused by the server a little while ago"));
        Assert.DoesNotContain(Game.Player.Skills.KnownSkills, s => s.Id == 121);
    }

    [Fact]
    public void UnansweredLearnIsTriedAgainThenLeftForLater()
    {
        Login(_ => { }, (SkillTree.LearnSkillsEnabledKey, true), (BotStopped, true));
        PlayerConfig.Set(SkillTree.LearnSkillsKey, "SKILL_CH_SWORD_SMASH_B");
        // Dropping the request leaves LearnChosen with no reply; the finally clears the flag and
        // turns learning off so later tests aren't affected even if the call throws.
        LostLearnHook.Dropping = true;
        try
        {
            SkillTree.LearnChosen();
        }
        finally
        {
            LostLearnHook.Dropping = false;
            PlayerConfig.Set(SkillTree.LearnSkillsEnabledKey, false);
        }

        Assert.True(Logged("Learning [Crushing Blade lv.1] was not answered; tried again in 30 seconds."));
        // Points still at 400 show nothing was spent.
        Assert.Equal(400u, Game.Player.SkillPoints);
    }

    [Fact]
    public void SkillsToRemoveAreTheTickedOnesHighestMasteryLevelThenSkillLevelFirst()
    {
        PlayerConfig.Set(SkillTree.RemoveSkillsKey, "SKILL_CH_SWORD_SMASH_A,SKILL_CH_SWORD_GUARDA,SKILL_CH_SWORD_SMASH_B");
        // Crushing Blade lv.1 (Bicheon 4), Steel Guard lv.2 (5), Piercing Spear lv.2 (not ticked), Smashing Blade lv.3 (5)
        Have([111, 122, 202, 103], (257, 10), (258, 2));

        // Expected order: 103 (Bicheon 5, lv.3) before 122 (Bicheon 5, lv.2), then 111 (Bicheon
        // 4); 202 is left out as unticked.
        Assert.Equal([103u, 122, 111], Call<List<SkillInfo>>("SkillsToRemove").Select(s => s.Id));
    }

    [Fact]
    public void MasteriesToLowerAreThoseWithEveryChainTickedDownToWhatTheirSkillsNeed()
    {
        PlayerConfig.Set(SkillTree.SkillDownMasteryKey, true);
        PlayerConfig.Set(SkillTree.RemoveSkillsKey, "SKILL_CH_SPEAR_PIERCE,SKILL_CH_SPEAR_SPIN,SKILL_CH_SWORD_SMASH_A");
        // Piercing Spear lv.1 needs Heuksal 1; Bicheon keeps unticked chains; Pacheon has no ticked chain
        Have([201, 101], (257, 10), (258, 2), (259, 3));
        // With Bicheon keeping unticked chains and Pacheon having none ticked, only Heuksal is
        // lowered, from 2 to 1, the level its kept ticked skill still needs.
        var lower = Call<List<(MasteryInfo Mastery, byte Target)>>("MasteriesToLower");
        Assert.Equal([(258u, (byte)1)], lower.Select(m => (m.Mastery.Id, m.Target)));

        // Heuksal already at 1 leaves nothing to lower; then with the mastery setting off nothing
        // is lowered even at 2.
        Have([201, 101], (257, 10), (258, 1));
        Assert.Empty(Call<List<(MasteryInfo, byte)>>("MasteriesToLower"));
        PlayerConfig.Set(SkillTree.SkillDownMasteryKey, false);
        Have([101], (258, 2));
        Assert.Empty(Call<List<(MasteryInfo, byte)>>("MasteriesToLower"));
    }
}
