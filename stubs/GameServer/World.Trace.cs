/*
 * Stand-in for the game server's world, the part the trace needs: the party, the teleports, the
 * game events running (1 BOI, 2 HWT, 3 Styria), and what the other players do — move, die or come
 * back, go Berserk, teleport, chat. Each such change reaches every character in game
 * (Session.Trace.cs). A script in world.json does these things at set seconds after the first
 * login ("every" repeats a step), so they can be watched in the bot; tests call the methods.
 */
namespace GameServer;

public sealed class PartyState
{
    public string Leader { get; set; }
    public List<string> Members { get; set; } = new();
}

public sealed class Teleport
{
    public uint Id { get; set; }
    public Place From { get; set; }
    public Place To { get; set; }
}

/// <summary>One thing a player does: chat (2 whisper, 4 party), move, die/live, Berserk, teleport, or an event.</summary>
public sealed class ScriptStep
{
    public int After { get; set; }
    public int Every { get; set; }
    public string Player { get; set; }
    public byte Chat { get; set; }
    public string Text { get; set; }
    public Place MoveTo { get; set; }
    public bool? Dead { get; set; }
    public bool? Berserk { get; set; }
    public uint Teleport { get; set; }
    public byte Event { get; set; }
    public bool Running { get; set; }
}

public sealed partial class World
{
    /// <summary>Players within SightRange metres are in sight; a trace reaches TraceReach metres.</summary>
    public const double SightRange = 80, TraceReach = 30;

    public PartyState Party { get; set; } = new();
    public List<Teleport> Teleports { get; set; } = new();
    public List<ScriptStep> Script { get; set; } = new();
    public HashSet<byte> RunningEvents { get; } = new();
    internal HashSet<string> Berserk { get; } = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Session> _inGame = new();
    private Timer _script;
    private DateTime _scriptStart;

    public OtherPlayer Player(string name) => Players.First(p => p.Name == name);

    internal void Enter(Session session)
    {
        lock (this)
        {
            _inGame.RemoveAll(s => !s.Connected);
            _inGame.Add(session);
            _scriptStart = _script == null ? DateTime.UtcNow : _scriptStart;
            _script ??= new Timer(_ => RunScript(), null, 1000, 1000);
        }
    }

    private void Each(Action<Session> action)
    {
        lock (this)
            foreach (var session in _inGame.Where(s => s.Connected && s.Character != null).ToList())
                action(session);
    }

    public void MovePlayer(string name, Place to)
    {
        lock (this)
        {
            Player(name).Position = to;
            Each(s => s.PlayerMoved(Player(name)));
        }
    }

    public void Say(string from, byte chat, string text)
        => Each(s => { if (chat != 4 || (Party.Members.Contains(from) && Party.Members.Contains(s.Character.Name))) s.Chat(chat, from, text); });

    /// <summary>A player in sight or the character itself dies or comes back.</summary>
    public void SetDead(string name, bool dead)
    {
        lock (this)
        {
            var player = Players.FirstOrDefault(p => p.Name == name);
            if (player != null)
                player.Dead = dead;
            else
                Characters.First(c => c.Name == name).Dead = dead;
            Each(s => s.LifeChanged(name, dead));
        }
    }

    public void SetBerserk(string name, bool on)
    {
        lock (this)
        {
            if (on) Berserk.Add(name);
            else Berserk.Remove(name);
            Each(s => s.BerserkChanged(name, on));
        }
    }

    /// <summary>A player takes a teleport; its party members are told.</summary>
    public void TeleportPlayer(string name, uint teleport)
    {
        lock (this)
        {
            Player(name).Position = Teleports.First(t => t.Id == teleport).To;
            Each(s => s.PlayerMoved(Player(name)));
            Each(s => { if (Party.Members.Contains(name) && Party.Members.Contains(s.Character.Name)) s.PartyTeleport(name, teleport); });
        }
    }

    public void SetEvent(byte id, bool running)
    {
        lock (this)
        {
            if (running) RunningEvents.Add(id);
            else RunningEvents.Remove(id);
            Each(s => s.EventChanged(id, running));
        }
    }

    private void RunScript()
    {
        lock (this)
        {
            var seconds = (DateTime.UtcNow - _scriptStart).TotalSeconds;
            foreach (var step in Script.Where(s => s.After <= seconds).ToList())
            {
                if (step.Every > 0) step.After += step.Every;
                else Script.Remove(step);
                if (step.Chat != 0) Say(step.Player, step.Chat, step.Text);
                if (step.MoveTo != null) MovePlayer(step.Player, step.MoveTo);
                if (step.Dead != null) SetDead(step.Player, step.Dead.Value);
                if (step.Berserk != null) SetBerserk(step.Player, step.Berserk.Value);
                if (step.Teleport != 0) TeleportPlayer(step.Player, step.Teleport);
                if (step.Event != 0) SetEvent(step.Event, step.Running);
            }
        }
    }

    /// <summary>The place metres further from one place towards another (regions are 192 m wide).</summary>
    internal static Place Towards(Place from, Place to, double metres)
    {
        double Wx(Place p) => (p.Region & 0xFF) * 192d + p.X / 10d;
        double Wy(Place p) => ((p.Region >> 8) & 0x7F) * 192d + p.Y / 10d;
        var share = metres / Math.Max(from.DistanceTo(to), 0.001);
        var x = Wx(from) + (Wx(to) - Wx(from)) * share;
        var y = Wy(from) + (Wy(to) - Wy(from)) * share;
        int rx = (int)(x / 192), ry = (int)(y / 192);
        return new Place { Region = (ushort)(ry << 8 | rx), X = (float)((x - rx * 192) * 10), Y = (float)((y - ry * 192) * 10), Z = to.Z };
    }
}
