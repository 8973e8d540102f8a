/*
 * Stand-in for the licence (authorization) server that BotAuthorization talks to (not rebuilt
 * here): HTTP on 127.0.0.1 that refuses every request. Sign-in (challenge, login, refresh) gets
 * 403, or 429 past ten attempts a minute; change-password, bot sessions and heartbeats get 401.
 * Each answer carries a JSON "message"; the client shows it where its response type has one (not
 * for the challenge, whose refusal it reports by status). It issues no challenge, token, lease,
 * capability or pack key. Usage: AuthServer [port]; else the port of RSBOT_AUTH_API, else 5080.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace AuthServer;

public sealed class LicenceServer : IDisposable
{
    private const string SignInRefused = "Licence refused: this licence server stand-in grants no licence.";
    public const string SessionRefused = "Not signed in: this licence server stand-in accepts no token or lease.";

    private static readonly Dictionary<string, (int Status, string Message)> Refusals = new()
    {
        ["/api/auth/challenge"] = (403, SignInRefused),
        ["/api/auth/login"] = (403, SignInRefused),
        ["/api/auth/refresh"] = (403, SignInRefused),
        ["/api/auth/change-password"] = (401, SessionRefused),
        ["/api/bot/sessions"] = (401, SessionRefused),
        ["/api/bot/sessions/heartbeat"] = (401, SessionRefused)
    };

    private readonly HttpListener _listener = new();
    private readonly Queue<DateTime> _signIns = new();

    public LicenceServer(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = ServeAsync();
    }

    public int Port { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }

            try { Answer(context); }
            catch (Exception ex) { Console.WriteLine("Request failed: " + ex.Message); }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
        var (status, message) = context.Request.HttpMethod != "POST" || !Refusals.TryGetValue(path, out var refusal)
            ? (404, "No such licence endpoint.")
            : refusal.Status == 403 && !CountSignIn() ? (429, "Too many sign-in attempts; try again in a minute.") : refusal;
        Console.WriteLine($"{context.Request.HttpMethod} {path} -> {status}");

        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { success = false, authorized = false, message }));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    /// <summary>Counts a sign-in attempt; false past ten within the last minute.</summary>
    private bool CountSignIn()
    {
        var now = DateTime.UtcNow;
        while (_signIns.Count > 0 && now - _signIns.Peek() > TimeSpan.FromMinutes(1))
            _signIns.Dequeue();
        _signIns.Enqueue(now);
        return _signIns.Count <= 10;
    }

    private static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0])
            : Uri.TryCreate(Environment.GetEnvironmentVariable("RSBOT_AUTH_API"), UriKind.Absolute, out var api) ? api.Port : 5080;
        using var server = new LicenceServer(port);
        Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port}/api (refuses everything)");
        Thread.Sleep(Timeout.Infinite);
    }
}
