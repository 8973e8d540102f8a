/*
 * Stand-in for the game server (not rebuilt here): starts the plain world server on 127.0.0.1.
 * Usage: GameServer [world.json]; RSBOT_GAME_PORT sets the port (15779), RSBOT_MEDIA the media
 * folder whose textdata gives the item, skill and package ids.
 */
namespace GameServer;

internal static class Program
{
    private static void Main(string[] args)
    {
        var worldFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "world.json");
        var media = Environment.GetEnvironmentVariable("RSBOT_MEDIA") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Media");
        var port = int.TryParse(Environment.GetEnvironmentVariable("RSBOT_GAME_PORT"), out var p) ? p : 15779;
        var server = new Server(World.Load(worldFile, media));
        server.Start(port);
        Console.WriteLine($"Game server stand-in on 127.0.0.1:{server.Port}");
        Thread.Sleep(Timeout.Infinite);
    }
}
