/*
 * The Trace options the Trace tab stores, and what the trace does for them: Berserk when the leader
 * (the party leader or the traced player) goes Berserk; a resurrection scroll from the bag when the
 * character dies; the leader's teleport taken too when both are in one party; while a trace is on,
 * the dead of the leader list and/or everybody nearby resurrected (TraceCommands.ResurrectNow). AttackMode and the
 * follow settings are read by the Training botbase, which this program does not have.
 */
using RSBot.Core.Event;
using RSBot.Core.Network;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Components;

public static class TraceOptions
{
    private static int _resurrecting;
    private static DateTime _nextResurrect;

    /// <summary>0 all monsters in the follow range, 1 those attacking me or the leader, 2 the leader's target.</summary>
    public static int AttackMode => Math.Clamp(PlayerConfig.Get("RSBot.Training.Follow.AttackMode", 0), 0, 2);

    /// <summary>The leader list of the chat commands tab.</summary>
    public static string[] Leaders => PlayerConfig.GetArray<string>("RSBot.Party.Commands.PlayersList");

    internal static bool IsLeader(string name)
        => name != null && (string.Equals(name, Party.Leader, StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, GameTrace.Target, StringComparison.OrdinalIgnoreCase));

    internal static void Initialize()
    {
        EventManager.SubscribeEvent("OnBerserk", new Action<uint, bool>(OnBerserk));
        EventManager.SubscribeEvent("OnLifeStateChanged", new Action<uint, LifeState>(OnLifeState));
        EventManager.SubscribeEvent("OnPartyMemberTeleport", new Action<string, uint>(OnPartyTeleport));
        EventManager.SubscribeEvent("OnTick", new Action(ResurrectDead));
    }

    /// <summary>0x70A7: byte 1, Berserk now.</summary>
    internal static string GoBerserk()
    {
        if (!Game.Ready || Game.Player == null || Game.Player.Berserk)
            return "Not in the game, or Berserk already.";
        var packet = new Packet(0x70A7);
        packet.WriteByte(1);
        PacketManager.SendPacket(packet, PacketDestination.Server);
        return null;
    }

    private static void OnBerserk(uint uniqueId, bool on)
    {
        if (on && PlayerConfig.Get("RSBot.Trace.ZerkWithLeader", false)
               && SpawnManager.TryGetEntity<SpawnedPlayer>(uniqueId, out var player) && IsLeader(player.Name)
               && GoBerserk() == null)
            Log.Notify($"{player.Name} went Berserk: Berserk too.");
    }

    private static void OnLifeState(uint uniqueId, LifeState state)
    {
        var me = Game.Player;
        if (me == null || me.UniqueId != uniqueId || state != LifeState.Dead || !PlayerConfig.Get("RSBot.Trace.ReviveScroll", false))
            return;
        // a resurrection scroll: type ids 3, 3, 3, 6
        var scroll = me.Inventory.GetNormalPartItems(i => i.Record is { TypeID1: 3, TypeID2: 3, TypeID3: 3, TypeID4: 6 }).FirstOrDefault();
        if (scroll == null)
        {
            Log.Warn("Dead, and no resurrection scroll in the bag.");
            return;
        }
        me.UseItem(scroll);
        Log.Notify("Dead: using a resurrection scroll.");
    }

    private static void OnPartyTeleport(string name, uint teleport)
    {
        var me = Game.Player;
        if (me == null || !PlayerConfig.Get("RSBot.Trace.TpWithLeader", false) || !Party.InParty
            || !string.Equals(name, Party.Leader, StringComparison.OrdinalIgnoreCase) || !Party.IsMember(me.Name))
            return;
        // 0x705A: uint teleport id.
        var packet = new Packet(0x705A);
        packet.WriteUInt(teleport);
        me.Teleportation.IsTeleporting = true;
        PacketManager.SendPacket(packet, PacketDestination.Server);
        Log.Notify($"{name} teleported: teleporting too.");
    }

    private static void ResurrectDead()
    {
        if (GameTrace.Target == null || (!PlayerConfig.Get("RSBot.Trace.ResLeaders", false) && !PlayerConfig.Get("RSBot.Trace.ResNearby", false))
            || DateTime.UtcNow < _nextResurrect || SkillManager.ResurrectionSkill == null
            || !TraceCommands.DeadToResurrect().Any() || Interlocked.Exchange(ref _resurrecting, 1) == 1)
            return;
        _nextResurrect = DateTime.UtcNow.AddSeconds(5);
        Task.Run(() =>
        {
            try
            {
                var failure = TraceCommands.ResurrectNow();
                if (failure != null)
                    Log.Warn("Resurrection: " + failure);
            }
            finally
            {
                Volatile.Write(ref _resurrecting, 0);
            }
        });
    }
}
