/*
 * Tests the Protection plugin's trace tab and trace commands against GameFixture.Server's World.
 * Ready resets the trace, the tab's options, life states and player distances before each test.
 * Near and Move place players along Y and wait until the bot sees them at that distance. Call
 * reaches the tab's private methods by reflection, and Chat feeds chat packets in as if received.
 * The tests follow the trace through Active, Waiting, Broken and GaveUp, resurrection, which chat
 * senders are obeyed, start codes, following the leader, and the leader list rules.
 */
using System.Reflection;
using System.Windows.Forms;
using GameServer;
using RSBot.Core;
using RSBot.Core.Components;
using RSBot.Core.Network;
using RSBot.Core.Objects;
using RSBot.Protection;
using RSBot.Protection.Views;
using Xunit;
using static RSBot.Core.Components.GameTrace;

namespace RSBot.Core.Tests;

public class TraceTests
{
    /// <summary>
    /// Created once by ??= in Ready and reused by every test.
    /// </summary>
    private static TraceMain _view;
    private static World World => GameFixture.Server.World;

    /// <summary>In game with the plugin started, no trace, the tab's options at their defaults, Yuna 10 m away, Mira dead.</summary>
    private static void Ready()
    {
        GameFixture.InGame(typeof(ProtectionPlugin).Assembly);
        World.Script.Clear();
        _view ??= (TraceMain)new ProtectionPlugin().Start();
        // Stops any trace a previous test left running.
        TraceControl.Stop();
        // Every listen and trace option is switched off, so each test turns on only what it needs.
        foreach (var key in new[] { "Party.Commands.ListenFromMaster", "Party.Commands.ListenOnlyList", "Trace.ResLeaders",
                     "Trace.ResNearby", "Trace.ZerkWithLeader", "Trace.ReviveScroll", "Trace.TpWithLeader", "Trace.WithBot" })
            PlayerConfig.Set("RSBot." + key, false);
        PlayerConfig.Set("RSBot.Party.Commands.PlayersList", "");
        PlayerConfig.Set(SkillManager.ResurrectionSkillKey, "SKILLGROUP_CH_WATER_RESURRECTION");
        World.SetDead("Jalle", false);
        World.SetDead("Mira", true);
        // Mira, Yuna, Kiro and Tomo are placed 8, 10, 12 and 14 m away.
        foreach (var (name, metres) in new[] { ("Mira", 8), ("Yuna", 10), ("Kiro", 12), ("Tomo", 14) })
            Move(name, metres);
    }

    private static Place Near(double metres)
    {
        var c = World.Characters[0].Position;
        // One metre is 10 units on Y, so Near(8) is Y + 80.
        return new Place { Region = c.Region, X = c.X, Y = c.Y + (float)metres * 10 };
    }

    private static void Move(string name, double metres)
    {
        World.MovePlayer(name, Near(metres));
        // An unseen player counts as -9, which is never within 1 m of a placed distance, so the
        // wait continues until the player is seen.
        GameFixture.Until(() => Math.Abs((GameTrace.Find(name)?.Movement.Source.DistanceToPlayer() ?? -9) - metres) < 1);
    }

    /// <summary>
    /// The overload is found by the arguments' runtime types, so the types must match exactly and
    /// an argument cannot be null.
    /// </summary>
    private static object Call(string method, params object[] args)
        => typeof(TraceMain).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null,
            args.Select(a => a.GetType()).ToArray(), null)!.Invoke(_view, args);

    private static string Text(string control) => _view.Controls.Find(control, true)[0].Text;

    /// <summary>
    /// Waits for both the target name and the Active state.
    /// </summary>
    private static void Tracing(string name)
        => GameFixture.Until(() => Target == name && Snapshot().State == TraceState.Active);

    private static void Chat(byte type, string from, string text)
    {
        // Opcode 0x3026 with chat type, sender and text, handled as a received packet.
        var packet = new Packet(0x3026);
        packet.WriteByte(type);
        packet.WriteString(from);
        packet.WriteString(text);
        PacketManager.HandlePacket(packet);
    }

    [Fact]
    public void TabStartsAndStopsTheTrace()
    {
        Ready();
        Call("FillPlayers");
        var combo = (ComboBox)_view.Controls.Find("comboTracePlayer", true)[0];
        // The list is sorted, leaves out the bot's own character, and still contains the dead
        // Mira.
        Assert.Equal(new[] { "Kiro", "Mira", "Tomo", "Yuna" }, combo.Items.Cast<string>());
        combo.SelectedItem = "Yuna";
        Call("StartTrace");
        Tracing("Yuna");
        // Tracing brings Yuna within 2.1 m, which the label shows as 2 m.
        GameFixture.Until(() => GameTrace.Find("Yuna").Movement.Source.DistanceToPlayer() <= 2.1);
        Call("UpdateState");
        Assert.Equal("Tracing Yuna", Text("labelTraceState"));
        Assert.Matches(@"^Position: X \d+, Y \d+ \(2 m away\)$", Text("labelTracePosition"));

        Call("StopTrace");
        // Stopping clears the target as well as setting Idle.
        Assert.Equal((TraceState.Idle, (string)null), (Snapshot().State, Target));
        Call("UpdateState");
        Assert.Equal("Trace stopped", Text("labelTraceState"));
    }

    [Fact]
    public void BrokenTraceWaitsOutOfSightThenTracesAgain()
    {
        Ready();
        // "yuna" finds Yuna regardless of case. A null return means the trace started.
        Assert.Null(TraceControl.Start("yuna"));
        Tracing("Yuna");
        // At 120 m Yuna is out of sight: the trace waits and keeps its target, then traces again
        // at 25 m.
        World.MovePlayer("Yuna", Near(120));
        GameFixture.Until(() => Snapshot().State == TraceState.Waiting);
        Assert.Equal("Yuna", Target);
        World.MovePlayer("Yuna", Near(25));
        Tracing("Yuna");
        GameFixture.Until(() => GameTrace.Find("Yuna").Movement.Source.DistanceToPlayer() <= 2.1);
    }

    [Fact]
    public void WithinRetraceDistanceNoTryThenFiveRefusedTriesGiveUp()
    {
        Ready();
        Assert.Null(TraceControl.Start("Yuna"));
        Tracing("Yuna");
        RetraceDistance = 50;
        World.MovePlayer("Yuna", Near(40));
        GameFixture.Until(() => Snapshot().State == TraceState.Broken);
        Thread.Sleep(1500);
        // With RetraceDistance 50 and Yuna at 40 m, the trace stays Broken with 0 tries for 1.5 s.
        Assert.Equal((TraceState.Broken, 0), Snapshot());

        RetraceDistance = 15;
        var tries = new List<int>();
        // Tries are sampled on every poll. Distinct shows the count going 0 to 5 in order before
        // GaveUp, which clears the target.
        GameFixture.Until(() => { tries.Add(Snapshot().Tries); return Snapshot().State == TraceState.GaveUp; }, 15000);
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, tries.Distinct());
        Assert.Null(Target);
    }

    [Fact]
    public void ResurrectNowBringsTheDeadBackOrSaysWhy()
    {
        Ready();
        // Neither leaders nor nearby is chosen, so the command explains what to choose instead of
        // acting.
        Assert.Equal("Choose whom to resurrect: the leader list and/or everybody nearby.", TraceCommands.ResurrectNow());
        PlayerConfig.Set("RSBot.Trace.ResLeaders", true);
        Assert.Equal("Nobody to resurrect in sight.", TraceCommands.ResurrectNow());
        PlayerConfig.Set("RSBot.Party.Commands.PlayersList", "mira");
        Move("Mira", 40);
        // Mira is on the list but 40 m away, and the reason is given per player.
        Assert.Equal("Mira: the target is out of reach", TraceCommands.ResurrectNow());
        PlayerConfig.Set(SkillManager.ResurrectionSkillKey, "");
        Assert.Equal("No resurrection skill chosen (Skills tab).", TraceCommands.ResurrectNow());

        PlayerConfig.Set(SkillManager.ResurrectionSkillKey, "SKILLGROUP_CH_WATER_RESURRECTION");
        Move("Mira", 8);
        Call("ResurrectNow");
        // Waits until both the bot and the server's World see Mira alive.
        GameFixture.Until(() => GameTrace.Find("Mira").LifeState == LifeState.Alive && !World.Player("Mira").Dead);
    }

    [Fact]
    public void WhisperedCommandFromThePartyLeaderStartsTheTrace()
    {
        Ready();
        PlayerConfig.Set("RSBot.Party.Commands.ListenFromMaster", true);
        World.Say("Yuna", 2, "trace");
        Tracing("Yuna");
    }

    [Fact]
    public void WhoIsListenedTo()
    {
        Ready();
        // With default options a whispered trace is ignored.
        Chat(2, "Yuna", "trace");
        Assert.Null(Target);

        PlayerConfig.Set("RSBot.Party.Commands.ListenFromMaster", true);
        Chat(2, "Kiro", "trace");
        Chat(1, "Yuna", "trace");
        Assert.Null(Target);
        // Under ListenFromMaster, Kiro's type 2 and Yuna's type 1 were ignored, but Yuna's type 4
        // "TRACE kiro" is obeyed regardless of case and names Kiro.
        Chat(4, "Yuna", "TRACE kiro");
        Assert.Equal("Kiro", Target);

        PlayerConfig.Set("RSBot.Party.Commands.ListenFromMaster", false);
        PlayerConfig.Set("RSBot.Party.Commands.ListenOnlyList", true);
        Chat(2, "Yuna", "notrace");
        Assert.Equal("Kiro", Target);
        PlayerConfig.Set("RSBot.Party.Commands.PlayersList", "Tomo,yuna");
        // Between the two 0x3556 packets a listed Yuna's notrace is not obeyed. After the second,
        // a listed Tomo's is.
        PacketManager.HandlePacket(new Packet(0x3556, [2, 1]));
        Chat(2, "Yuna", "notrace");
        Assert.Equal("Kiro", Target);
        PacketManager.HandlePacket(new Packet(0x3556, [2, 0]));
        Chat(2, "Tomo", "notrace");
        Assert.Null(Target);
    }

    [Fact]
    public void StartCodesAndTraceTakenUpAfterADisconnect()
    {
        Ready();
        // A null or unknown name gives no_player. With Trace.WithBot on, the code is no_training.
        Assert.Equal("no_player", TraceControl.Start(null));
        Assert.Equal("no_player", TraceControl.Start("Nobody"));
        PlayerConfig.Set("RSBot.Trace.WithBot", true);
        Assert.Equal("no_training", TraceControl.Start("Yuna"));
        PlayerConfig.Set("RSBot.Trace.WithBot", false);

        Assert.Null(TraceControl.Start("Yuna"));
        Tracing("Yuna");
        GameConnection.Disconnect();
        GameFixture.Until(() => !Game.Ready);
        // After a disconnect, Start reports not_in_game, but the existing trace waits on Yuna and
        // resumes once back in game.
        Assert.Equal("not_in_game", TraceControl.Start("Yuna"));
        Assert.Equal((TraceState.Waiting, "Yuna"), (Snapshot().State, Target));
        GameFixture.InGame();
        Tracing("Yuna");
    }

    [Fact]
    public void LeaderBerserkDeathAndTeleportAreFollowed()
    {
        Ready();
        foreach (var key in new[] { "ZerkWithLeader", "ReviveScroll", "TpWithLeader" })
            PlayerConfig.Set("RSBot.Trace." + key, true);
        Assert.Null(TraceControl.Start("Yuna"));
        Tracing("Yuna");
        World.SetBerserk("Yuna", true);
        GameFixture.Until(() => Game.Player.Berserk);

        // Jalle's death has the bot use one of its slot 21 items, after which the bot is alive.
        World.SetDead("Jalle", true);
        GameFixture.Until(() => Game.Player.Inventory.GetItemAt(21)?.Amount == 2);
        Assert.Equal(LifeState.Alive, Game.Player.State.LifeState);

        // Teleport 0 is moved to the bot's position so that it can follow Yuna through it to
        // region 25001.
        World.Teleports[0].From = World.Characters[0].Position;
        World.TeleportPlayer("Yuna", 1);
        GameFixture.Until(() => Game.Player.Position.Region.Id == 25001 && GameTrace.Find("Yuna") != null);
    }

    [Fact]
    public void LeaderListRefusesCommasBracesAndDuplicates()
    {
        Ready();
        // " Yuna " is trimmed, "yuna" is a duplicate ignoring case, and the comma, brace and empty
        // names are refused, which leaves Yuna and Kiro.
        foreach (var name in new[] { " Yuna ", "yuna", "Kiro,Tomo", "{Tomo}", "", "Kiro" })
            Call("AddLeader", name);
        Assert.Equal(new[] { "Yuna", "Kiro" }, TraceOptions.Leaders);
    }
}
