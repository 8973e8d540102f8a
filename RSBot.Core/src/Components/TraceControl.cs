/*
 * Starting and stopping a trace for the Trace tab and the chat commands. Start answers with a code
 * when it cannot start (not_in_game, bot_running, no_training when following with the bot needs the
 * Training botbase, no_player when the player is not in sight), or null after asking the server to
 * trace the player; the answer comes later (GameTrace.Snapshot).
 */
namespace RSBot.Core.Components;

public static class TraceControl
{
    public static string Start(string name)
    {
        if (!Game.Ready || Game.Player == null)
            return "not_in_game";

        var withBot = PlayerConfig.Get("RSBot.Trace.WithBot", false);
        if (withBot && (FollowLink.Start == null || Kernel.Bot.Botbase?.Name != "RSBot.Training"))
            return "no_training";
        if (!withBot && Kernel.Bot.Running)
            return "bot_running";

        var player = GameTrace.Find(name);
        if (player == null)
            return "no_player";

        if (withBot)
            FollowLink.Start(player.Name);
        GameTrace.Begin(player);
        return null;
    }

    /// <summary>Ends the game's trace and, when the bot follows someone, the bot's run.</summary>
    public static void Stop()
    {
        if (FollowLink.Target?.Invoke() != null && Kernel.Bot.Running)
            Kernel.Bot.Stop();
        GameTrace.End();
    }
}
