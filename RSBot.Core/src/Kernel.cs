/*
 * The core's start and the bot's state. Initialize loads the game data from the media folder,
 * registers every packet handler and hook, starts the components and the tick that fires OnTick;
 * Connect opens the game connection. Settings come from the environment: RSBOT_MEDIA (media
 * folder), RSBOT_GAME_HOST and RSBOT_GAME_PORT (the game server, 127.0.0.1:15779 by default),
 * RSBOT_AUTH_API (the licence server's API base; unset means the production address).
 */
using RSBot.Core.Client;
using RSBot.Core.Event;
using RSBot.Core.Network;

namespace RSBot.Core;

public static partial class Kernel
{
    private static Timer _tick;

    public static string BasePath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
    private static string _profile = "Default";

    /// <summary>The profile whose accounts and settings are used; a change fires OnProfileChanged.</summary>
    public static string Profile
    {
        get => _profile;
        set
        {
            if (_profile == value)
                return;
            _profile = value;
            EventManager.FireEvent("OnProfileChanged");
        }
    }
    public static Bot Bot { get; } = new();

    public static string MediaPath => Environment.GetEnvironmentVariable("RSBOT_MEDIA") ?? Path.Combine(BasePath, "Media");
    public static string GameHost => Environment.GetEnvironmentVariable("RSBOT_GAME_HOST") ?? "127.0.0.1";
    public static int GamePort => int.TryParse(Environment.GetEnvironmentVariable("RSBOT_GAME_PORT"), out var port) ? port : 15779;
    public static string AuthApiBase => Environment.GetEnvironmentVariable("RSBOT_AUTH_API");

    public static void Initialize(System.Reflection.Assembly[] plugins = null)
    {
        Game.MediaPk2 = new MediaArchive(MediaPath);
        PacketManager.RegisterAll(typeof(Kernel).Assembly);
        foreach (var plugin in plugins ?? [])
            PacketManager.RegisterAll(plugin);
        StartComponents();
        Game.ReferenceManager.Load();
        EventManager.FireEvent("OnLoadGameData");

        var ticking = 0;
        _tick ??= new Timer(_ =>
        {
            if (Interlocked.Exchange(ref ticking, 1) == 1)
                return;
            try { EventManager.FireEvent("OnTick"); }
            finally { Volatile.Write(ref ticking, 0); }
        }, null, 250, 250);
    }

    public static void Connect() => GameConnection.Connect(GameHost, GamePort);

    static partial void StartComponents();
}

/// <summary>The botbase the bot runs; this program ships none.</summary>
public sealed class Botbase
{
    public string Name { get; set; }
}

public sealed partial class Bot
{
    public bool Running { get; private set; }
    public Botbase Botbase { get; set; }

    public void Stop()
    {
        if (!Running)
            return;
        Running = false;
        EventManager.FireEvent("OnStopBot");
    }
}
