/*
 * Stand-in for the game server: what a character in game sees of the other players and does with
 * them. Players within World.SightRange are in sight (spawn 0x3015 / despawn 0x3016, moves 0xB021).
 * 0x7074 actions (layouts in the bot's ActionResponse.cs): a trace (3) of a player in sight and
 * within World.TraceReach moves the character after the target every TraceStepMs (TraceStep
 * metres, stopping 2 m short) and ends with 0xB074 [2, 3, reason] when the target gets out of
 * reach (2) or out of sight (1), the character dies (3) or the bot stops it (0); a cast (4) of a
 * known resurrection skill on a dead player in reach brings it back (0x3017).
 * 0x70A7 Berserk (0xB0A7, 0x30BF; it lasts BerserkSeconds), 0x705A teleport (0xB05A), the party
 * 0x3065, party teleports 0x3864, chat 0x3026 and game events 0x3556 (layouts in the bot's
 * BerserkHandlers.cs, PartyHandlers.cs, ChatResponse.cs).
 */
namespace GameServer;

public sealed partial class Session
{
    public const int TraceStepMs = 300, BerserkSeconds = 30;
    public const double TraceStep = 3;

    private readonly HashSet<uint> _inSight = new();
    private OtherPlayer _traced;
    private Timer _traceTimer;

    internal bool Connected => _client.Connected;

    /// <summary>After the login sent the character and spawned every player.</summary>
    partial void Entered()
    {
        _inSight.UnionWith(World.Players.Select(p => p.UniqueId));
        var party = World.Party.Members.Contains(Character.Name) ? World.Party : new PartyState();
        var w = new Writer().String(party.Leader).Byte((byte)party.Members.Count);
        party.Members.ForEach(m => w.String(m));
        Send(0x3065, w);
        foreach (var id in World.RunningEvents)
            EventChanged(id, true);
        foreach (var name in World.Berserk)
            BerserkChanged(name, true);
        UpdateSight();
        World.Enter(this);
    }

    internal void Chat(byte type, string from, string text) => Send(0x3026, new Writer().Byte(type).String(from).String(text));
    internal void EventChanged(byte id, bool running) => Send(0x3556, new Writer().Byte(id).Byte((byte)(running ? 1 : 0)));
    internal void PartyTeleport(string name, uint id) => Send(0x3864, new Writer().String(name).UInt(id));

    internal void PlayerMoved(OtherPlayer player)
    {
        if (_inSight.Contains(player.UniqueId))
            Send(0xB021, new Writer().UInt(player.UniqueId).Position(player.Position));
        UpdateSight();
    }

    internal void LifeChanged(string name, bool dead)
    {
        var id = name == Character.Name ? Character.UniqueId : World.Player(name).UniqueId;
        if (id == Character.UniqueId || _inSight.Contains(id))
            Send(0x3017, new Writer().UInt(id).Byte((byte)(dead ? 2 : 1)));
        if (dead && id == Character.UniqueId && _traced != null)
            EndTrace(3);
    }

    internal void BerserkChanged(string name, bool on)
    {
        var id = name == Character.Name ? Character.UniqueId : World.Players.FirstOrDefault(p => p.Name == name)?.UniqueId ?? 0;
        if (id == Character.UniqueId || _inSight.Contains(id))
            Send(0x30BF, new Writer().UInt(id).Byte(4).Byte((byte)(on ? 1 : 0)));
    }

    /// <summary>Spawns the players that came into sight, despawns those that left it, checks the trace.</summary>
    private void UpdateSight()
    {
        foreach (var p in World.Players)
        {
            var near = p.Position.DistanceTo(Character.Position) <= World.SightRange;
            if (near && _inSight.Add(p.UniqueId))
                Send(0x3015, new Writer().Byte(2).UInt(p.UniqueId).UInt(p.Model).Position(p.Position).String(p.Name).Byte((byte)(p.Dead ? 2 : 1)));
            else if (!near && _inSight.Remove(p.UniqueId))
                Send(0x3016, new Writer().UInt(p.UniqueId));
        }
        if (_traced != null && !_inSight.Contains(_traced.UniqueId))
            EndTrace(1);
        else if (_traced != null && _traced.Position.DistanceTo(Character.Position) > World.TraceReach)
            EndTrace(2);
    }

    private void EndTrace(ushort reason)
    {
        _traced = null;
        Send(0xB074, new Writer().Byte(2).Byte(3).UShort(reason));
    }

    [Opcode(0x7074)]
    private void CharacterAction(Reader reader)
    {
        if (reader.Byte() == 2)
        {
            if (_traced != null)
                EndTrace(0);
            return;
        }
        var type = reader.Byte();
        var skill = type == 4 ? reader.UInt() : 0;
        reader.Byte();
        var id = reader.UInt();
        var target = World.Players.FirstOrDefault(p => p.UniqueId == id);
        ushort refusal = Character.Dead ? (ushort)3
            : target == null || !_inSight.Contains(target.UniqueId) ? (ushort)1
            : target.Position.DistanceTo(Character.Position) > World.TraceReach ? (ushort)2
            : type == 4 && !Character.Skills.Contains(skill) ? (ushort)4
            : type == 4 && !target.Dead ? (ushort)5
            : type == 4 && !World.Rows("SkillData.txt").Any(r => r[1] == skill.ToString() && r[2].Contains("RESURRECTION")) ? (ushort)6
            : (ushort)0;
        if (refusal != 0 || type is not (3 or 4))
        {
            Send(0xB074, new Writer().Byte(2).Byte(type).UShort(refusal));
            return;
        }
        Send(0xB074, new Writer().Byte(1).Byte(type));
        if (type == 4)
        {
            World.SetDead(target.Name, false);
            return;
        }
        _traced = target;
        _traceTimer ??= new Timer(_ => { lock (World) TraceStepOn(); }, null, TraceStepMs, TraceStepMs);
    }

    private void TraceStepOn()
    {
        if (!Connected)
        {
            _traceTimer.Dispose();
            return;
        }
        var distance = _traced?.Position.DistanceTo(Character.Position) ?? 0;
        if (distance <= 2)
            return;
        Character.Position = World.Towards(Character.Position, _traced.Position, Math.Min(TraceStep, distance - 2));
        Send(0xB021, new Writer().UInt(Character.UniqueId).Position(Character.Position));
        UpdateSight();
    }

    [Opcode(0x70A7)]
    private void GoBerserk(Reader reader)
    {
        var refusal = Character.Dead ? 3 : World.Berserk.Contains(Character.Name) ? 7 : 0;
        if (refusal != 0)
        {
            Send(0xB0A7, new Writer().Byte(2).UShort((ushort)refusal));
            return;
        }
        Send(0xB0A7, new Writer().Byte(1));
        World.SetBerserk(Character.Name, true);
        var name = Character.Name;
        new Timer(_ => World.SetBerserk(name, false)).Change(BerserkSeconds * 1000, Timeout.Infinite);
    }

    [Opcode(0x705A)]
    private void TakeTeleport(Reader reader)
    {
        var id = reader.UInt();
        var teleport = World.Teleports.FirstOrDefault(t => t.Id == id);
        var refusal = teleport == null ? 1 : teleport.From.DistanceTo(Character.Position) > World.TraceReach ? 2 : Character.Dead ? 3 : 0;
        if (refusal != 0)
        {
            Send(0xB05A, new Writer().Byte(2).UShort((ushort)refusal));
            return;
        }
        Character.Position = new Place { Region = teleport.To.Region, X = teleport.To.X, Y = teleport.To.Y, Z = teleport.To.Z };
        Send(0xB05A, new Writer().Byte(1).Position(Character.Position));
        UpdateSight();
    }
}
