/*
 * The bot's log: each line goes to standard output and to whoever listens to Written (the bot's
 * window).
 */
namespace RSBot.Core;

public static class Log
{
    public static event Action<string, string> Written;

    public static void Notify(string message) => Write("Notify", message);
    public static void Warn(string message) => Write("Warn", message);
    public static void Debug(string message) => Write("Debug", message);

    private static void Write(string level, string message)
    {
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [{level}] {message}");
        Written?.Invoke(level, message);
    }
}
