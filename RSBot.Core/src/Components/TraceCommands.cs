/*
 * Chat commands for the trace, taken from whispers (chat type 2) and the party chat (4) when the
 * sender is the party leader ("Listen to the party leader") and/or on the leader list ("Listen to the
 * leader list"); nothing is done while one of the game events BOI, HWT or Styria runs. Help is the
 * table of the commands: translation key, command, what runs it, example, description.
 * ResurrectNow casts the chosen resurrection skill on the dead in sight that the Trace options name,
 * and says why when it cannot (null when a cast started).
 */
using RSBot.Core.Event;
using RSBot.Core.Network;
using RSBot.Core.Network.Handler.Agent.Entity;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Skill;
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Components;

public static class TraceCommands
{
    public static readonly (string Key, string Name, Action<string, string> Run, string Example, string Info)[] Help =
    [
        ("Trace", "TRACE [player]", (sender, player) => Report(TraceControl.Start(player ?? sender)), "trace",
            "Traces the named player, or the one who sent the command."),
        ("NoTrace", "NOTRACE", (_, _) => TraceControl.Stop(), "notrace", "Stops the trace."),
        ("Res", "RES", (_, _) => Task.Run(() => Report(ResurrectNow())), "res",
            "Resurrects the dead of the leader list and/or everybody nearby (Trace options)."),
        ("Zerk", "ZERK", (_, _) => Report(TraceOptions.GoBerserk()), "zerk", "Goes Berserk.")
    ];

    private static readonly HashSet<byte> RunningEvents = new();

    internal static void Initialize()
        => EventManager.SubscribeEvent("OnChatReceived", new Action<byte, string, string>(OnChat));

    /// <summary>Game events (1 BOI, 2 HWT, 3 Styria) starting or ending.</summary>
    internal static void SetEvent(byte id, bool running)
    {
        lock (RunningEvents)
            if (running) RunningEvents.Add(id);
            else RunningEvents.Remove(id);
    }

    internal static bool Listens(string sender)
    {
        lock (RunningEvents)
            if (RunningEvents.Count > 0)
                return false;
        return (PlayerConfig.Get("RSBot.Party.Commands.ListenFromMaster", false)
                && string.Equals(sender, Party.Leader, StringComparison.OrdinalIgnoreCase))
               || (PlayerConfig.Get("RSBot.Party.Commands.ListenOnlyList", false)
                   && TraceOptions.Leaders.Contains(sender, StringComparer.OrdinalIgnoreCase));
    }

    private static void OnChat(byte type, string sender, string message)
    {
        var words = message.Trim().Split([' '], 2, StringSplitOptions.RemoveEmptyEntries);
        if (type is not (2 or 4) || words.Length == 0 || sender == Game.Player?.Name)
            return;
        var command = Help.FirstOrDefault(c => c.Name.Split(' ')[0].Equals(words[0], StringComparison.OrdinalIgnoreCase));
        if (command.Run == null || !Listens(sender))
            return;
        Log.Notify($"Command from {sender}: {message}");
        command.Run(sender, words.Length > 1 ? words[1].Trim() : null);
    }

    private static void Report(string failure)
    {
        if (failure != null)
            Log.Warn("Command not done: " + failure);
    }

    internal static List<SpawnedPlayer> DeadToResurrect()
    {
        var nearby = PlayerConfig.Get("RSBot.Trace.ResNearby", false);
        var leaders = PlayerConfig.Get("RSBot.Trace.ResLeaders", false) ? TraceOptions.Leaders : [];
        return GameTrace.PlayersInSight().Where(p => p.LifeState == LifeState.Dead
            && (nearby || leaders.Contains(p.Name, StringComparer.OrdinalIgnoreCase))).ToList();
    }

    public static string ResurrectNow()
    {
        var me = Game.Player;
        if (!Game.Ready || me == null)
            return "Not in the game.";
        if (me.State.LifeState == LifeState.Dead)
            return "The character is dead.";
        var skill = SkillManager.ResurrectionSkill;
        if (skill == null)
            return "No resurrection skill chosen (Skills tab).";
        if (!PlayerConfig.Get("RSBot.Trace.ResLeaders", false) && !PlayerConfig.Get("RSBot.Trace.ResNearby", false))
            return "Choose whom to resurrect: the leader list and/or everybody nearby.";
        var dead = DeadToResurrect();
        if (dead.Count == 0)
            return "Nobody to resurrect in sight.";

        string refusal = null;
        var cast = false;
        foreach (var target in dead)
        {
            var failure = Cast(skill, target);
            if (failure == null)
                Log.Notify($"Resurrecting {target.Name}.");
            cast |= failure == null;
            refusal ??= failure == null ? null : $"{target.Name}: {failure}";
        }
        return cast ? null : refusal;
    }

    /// <summary>0x7074: byte 1, cast (4), uint skill, target kind 1, uint target; answered by 0xB074.</summary>
    private static string Cast(SkillInfo skill, SpawnedPlayer target)
    {
        var packet = new Packet(0x7074);
        packet.WriteByte(1);
        packet.WriteByte(4);
        packet.WriteUInt(skill.Id);
        packet.WriteByte(1);
        packet.WriteUInt(target.UniqueId);
        ushort? reason = null;
        var answer = new AwaitCallback(reply =>
        {
            var started = reply.ReadByte() == 1;
            if (reply.ReadByte() != 4)
                return AwaitCallbackResult.ConditionFailed;
            if (!started)
                reason = reply.ReadUShort();
            return AwaitCallbackResult.Success;
        }, 0xB074);
        PacketManager.SendPacket(packet, PacketDestination.Server, answer);
        answer.AwaitResponse(3000);
        return !answer.IsCompleted ? "no answer from the server"
            : reason == null ? null : ActionResponse.ReasonText(reason.Value);
    }
}
