/*
 * The game's own trace of another player, as the bot drives it: the target, the state the server
 * last reported (0xB074, see ActionResponse) and the retrace rule. When a trace breaks off and
 * AutoRetrace is on, the target is traced again while it is further than RetraceDistance metres,
 * at most MaxTries refused tries in a row, then the trace is given up; while the target is out of
 * sight the trace waits. After a lost connection the trace is taken up again on the next login
 * when the Trace option "Resume" is on. AutoRetrace and RetraceDistance live in the player config.
 */
using RSBot.Core.Event;
using RSBot.Core.Network;
using RSBot.Core.Network.Handler.Agent.Entity;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Components;

public static class GameTrace
{
    public enum TraceState
    {
        Idle,
        Requesting,
        Active,
        Broken,
        Waiting,
        GaveUp
    }

    public const int MaxTries = 5;

    /// <summary>Pause between two tries, and how long a request waits for its answer.</summary>
    private static readonly TimeSpan RetryPause = TimeSpan.FromSeconds(1), AnswerTimeout = TimeSpan.FromSeconds(5);

    private static readonly object Sync = new();
    private static TraceState _state;
    private static int _tries;
    private static bool _resume;
    private static DateTime _next;
    private static bool _initialized;

    public static bool AutoRetrace
    {
        get => PlayerConfig.Get("RSBot.Trace.AutoRetrace", true);
        set => PlayerConfig.Set("RSBot.Trace.AutoRetrace", value);
    }

    public static int RetraceDistance
    {
        get => Math.Clamp(PlayerConfig.Get("RSBot.Trace.RetraceDistance", 15), 5, 50);
        set => PlayerConfig.Set("RSBot.Trace.RetraceDistance", value);
    }

    /// <summary>The name of the player being traced; null when no trace is on.</summary>
    public static string Target { get; private set; }

    public static List<SpawnedPlayer> PlayersInSight()
        => SpawnManager.GetEntities<SpawnedPlayer>().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

    public static SpawnedPlayer Find(string name)
        => string.IsNullOrEmpty(name) ? null : SpawnManager.GetEntities<SpawnedPlayer>()
            .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The state and the refused tries in a row.</summary>
    public static (TraceState State, int Tries) Snapshot()
    {
        lock (Sync) return (_state, _tries);
    }

    /// <summary>Sets the trace, its options and the chat commands going (the Protection plugin's start).</summary>
    public static void Initialize()
    {
        if (_initialized)
            return;
        _initialized = true;
        EventManager.SubscribeEvent("OnTick", new Action(Tick));
        EventManager.SubscribeEvent("OnAgentServerDisconnected", new Action(Disconnected));
        TraceOptions.Initialize();
        TraceCommands.Initialize();
    }

    internal static void Begin(SpawnedPlayer player)
    {
        lock (Sync)
        {
            Target = player.Name;
            _tries = 0;
            _resume = false;
            Request(player, false);
        }
    }

    internal static void End()
    {
        lock (Sync)
        {
            if (Target != null && _state is TraceState.Requesting or TraceState.Active)
                Send(2);
            if (Target != null)
                Log.Notify($"Trace of {Target} stopped.");
            Target = null;
            _state = TraceState.Idle;
            _tries = 0;
        }
    }

    /// <summary>The server's answer on the trace: started, or ended/refused for a reason.</summary>
    internal static void OnReply(bool started, ushort reason)
    {
        lock (Sync)
        {
            // the answer to a stop that came before this request
            if (Target == null || (!started && reason == 0 && _state == TraceState.Requesting))
                return;
            if (started)
            {
                _state = TraceState.Active;
                _tries = 0;
                _resume = false;
                Log.Notify($"Tracing {Target}.");
                return;
            }

            Log.Notify($"Trace of {Target} {(_state == TraceState.Requesting ? "refused" : "ended")}: {ActionResponse.ReasonText(reason)}.");
            if (_tries >= MaxTries)
            {
                Log.Warn($"Trace of {Target} given up after {MaxTries} tries in a row.");
                Target = null;
                _state = TraceState.GaveUp;
                return;
            }
            _state = TraceState.Broken;
            _next = DateTime.UtcNow + RetryPause;
        }
    }

    private static void Request(SpawnedPlayer player, bool retrace)
    {
        _state = TraceState.Requesting;
        _next = DateTime.UtcNow + AnswerTimeout;
        if (retrace)
            _tries++;
        Send(1, player.UniqueId);
    }

    /// <summary>0x7074: byte 1 and trace (3), target kind 1, uint target; or byte 2 to stop.</summary>
    private static void Send(byte execute, uint target = 0)
    {
        var packet = new Packet(0x7074);
        packet.WriteByte(execute);
        if (execute == 1)
        {
            packet.WriteByte(3);
            packet.WriteByte(1);
            packet.WriteUInt(target);
        }
        PacketManager.SendPacket(packet, PacketDestination.Server);
    }

    private static void Disconnected()
    {
        lock (Sync)
        {
            if (Target == null)
                return;
            if (PlayerConfig.Get("RSBot.Trace.Resume", true))
            {
                _state = TraceState.Waiting;
                _tries = 0;
                _resume = true;
                _next = DateTime.UtcNow;
                return;
            }
            Target = null;
            _state = TraceState.Idle;
        }
    }

    private static void Tick()
    {
        lock (Sync)
        {
            if (Target == null || !Game.Ready || Game.Player == null)
                return;
            if (_state == TraceState.Requesting)
            {
                if (DateTime.UtcNow > _next)
                    OnReply(false, ActionResponse.NoAnswer);
                return;
            }
            if (_state is not (TraceState.Broken or TraceState.Waiting) || (!AutoRetrace && !_resume)
                || Game.Player.State.LifeState == LifeState.Dead || Game.Player.Teleportation.IsTeleporting)
                return;

            var player = Find(Target);
            if (player == null)
            {
                _state = TraceState.Waiting;
                return;
            }
            if (_state == TraceState.Waiting)
                _state = TraceState.Broken;
            if ((_resume || player.Movement.Source.DistanceToPlayer() > RetraceDistance) && DateTime.UtcNow >= _next)
                Request(player, true);
        }
    }
}
