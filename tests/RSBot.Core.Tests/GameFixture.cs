/*
 * Starts the game server stand-in on a free port and the core against it, once for all tests, and
 * logs the test character in. Net48 test projects link this file too; the first call's plugin
 * assemblies get their packet handlers registered, as the bot's start does.
 */
using RSBot.Core;
using RSBot.Core.Network.Handler.Agent.Character;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RSBot.Core.Tests;

public static class GameFixture
{
    private static readonly object Sync = new();
    private static bool _initialized;
    public static GameServer.Server Server { get; private set; }

    public static string RepoRoot
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    /// <summary>The game server stand-in on a free port (RSBOT_GAME_PORT) with the stub media (RSBOT_MEDIA).</summary>
    public static GameServer.Server StartServer()
    {
        lock (Sync)
        {
            if (Server != null)
                return Server;
            var media = Path.Combine(RepoRoot, "stubs", "Media");
            Environment.SetEnvironmentVariable("RSBOT_MEDIA", media);
            Server = new GameServer.Server(GameServer.World.Load(Path.Combine(RepoRoot, "stubs", "GameServer", "world.json"), media));
            Server.World.FatigueIntervalSeconds = 1;
            Server.Start(0);
            Environment.SetEnvironmentVariable("RSBOT_GAME_PORT", Server.Port.ToString());
            return Server;
        }
    }

    /// <summary>The core started, connected and in game as the world's first character.</summary>
    public static void InGame(params System.Reflection.Assembly[] plugins)
    {
        lock (Sync)
        {
            if (!_initialized)
            {
                _initialized = true;
                StartServer();
                Kernel.BasePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Kernel.Initialize(plugins);
            }
            if (Game.Ready && Network.GameConnection.Connected)
                return;
            Kernel.Connect();
            AgentLogin.Send("jalle", "secret", "Jalle");
            Until(() => Game.Ready);
        }
    }

    public static void Until(Func<bool> condition, int milliseconds = 5000)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > milliseconds)
                throw new TimeoutException("Condition not met in time.");
            Thread.Sleep(20);
        }
    }
}
