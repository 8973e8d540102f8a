using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using RSBot.Core.Network.Protocol;
using RSBot.Core.Tests;
using Xunit;

namespace garlaFenBot.Tests;

public class BotStartTests
{
    /// <summary>Starts garlaFenBot.exe as the manager does and reads its report lines until it is in game or fails.</summary>
    private static List<JsonElement> Run(string password)
    {
        var server = GameFixture.StartServer();
        var profile = "Test" + Guid.NewGuid().ToString("N");
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "User", profile, "accounts.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        var json = $"[{{\"Username\":\"jalle\",\"Password\":\"{password}\",\"SelectedCharacter\":\"Jalle\"}}]";
        File.WriteAllBytes(file, new Blowfish().Encode(Encoding.UTF8.GetBytes(json)));

        var lines = new List<JsonElement>();
        using var pipe = new NamedPipeServerStream(profile, PipeDirection.In);
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "garlaFenBot.exe")}\" --profile {profile} --manager-pipe {profile}")
        { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["RSBOT_GAME_PORT"] = server.Port.ToString();
        using var bot = Process.Start(start);
        try
        {
            pipe.WaitForConnection();
            using var reader = new StreamReader(pipe);
            while (reader.ReadLine() is { } line)
            {
                lines.Add(JsonDocument.Parse(line).RootElement.Clone());
                var status = lines[lines.Count - 1].GetProperty("status").GetInt32();
                if (status == 11 || status == 6 && lines[lines.Count - 1].GetProperty("fatigue").GetProperty("state").GetString() != "Unknown")
                    break;
            }
        }
        finally
        {
            bot.Kill();
            Directory.Delete(Path.GetDirectoryName(file), true);
        }
        return lines;
    }

    [Fact]
    public void LogsInAndReportsInOrder()
    {
        var lines = Run("secret");
        Assert.Equal(Enumerable.Range(1, lines.Count).Select(i => (long)i), lines.Select(l => l.GetProperty("seq").GetInt64()));
        Assert.Equal(new[] { 2, 4, 5, 6 }, lines.Select(l => l.GetProperty("status").GetInt32()).Distinct());
        var last = lines[lines.Count - 1];
        Assert.Equal(("Jalle", 50000, 760, 800, 540, 600, true), (last.GetProperty("character").GetString(), last.GetProperty("gold").GetInt32(),
            last.GetProperty("hp").GetInt32(), last.GetProperty("hpMax").GetInt32(), last.GetProperty("mp").GetInt32(),
            last.GetProperty("mpMax").GetInt32(), last.GetProperty("clientless").GetBoolean()));
        var fatigue = last.GetProperty("fatigue");
        Assert.Equal(("Green", 1, 3), (fatigue.GetProperty("state").GetString(), fatigue.GetProperty("fullExpHours").GetInt32(),
            fatigue.GetProperty("totalRewardHours").GetInt32()));
        Assert.Equal(3600 - fatigue.GetProperty("secondsSpent").GetInt32(), fatigue.GetProperty("remainingSeconds").GetInt32());
    }

    [Fact]
    public void WrongPasswordReportsTheRefusal()
    {
        var last = Run("wrong").Last();
        Assert.Equal(11, last.GetProperty("status").GetInt32());
        Assert.Equal("Login refused: Wrong password.", last.GetProperty("error").GetString());
    }

    [Fact]
    public void BlowfishPadsToBlocksAndRoundTrips()
    {
        var blowfish = new Blowfish();
        var data = Encoding.UTF8.GetBytes("[{\"Username\":\"jallé\"}]");
        var encoded = blowfish.Encode(data);
        Assert.Equal(24, encoded.Length);
        Assert.NotEqual(data, encoded.Take(data.Length));
        Assert.Equal(data.Concat(new byte[24 - data.Length]), blowfish.Decode(encoded));
        Assert.Equal(8, blowfish.Encode(new byte[8]).Length);
        Assert.Throws<ArgumentException>(() => blowfish.Decode(new byte[7]));
    }
}
