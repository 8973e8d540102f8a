/*
 * The accounts of a profile, User/<profile>/accounts.dat under the bot's folder: a JSON array
 * encoded with Blowfish (the manager writes the same file). Decode pads with NULs, which are
 * trimmed before parsing.
 */
using System.Text;
using System.Text.Json;
using RSBot.Core.Network.Protocol;

namespace RSBot.Core;

public sealed class Account
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string SelectedCharacter { get; set; } = "";
}

public static class Accounts
{
    public static string PathOf(string profile) => Path.Combine(Kernel.BasePath, "User", profile, "accounts.dat");

    /// <summary>The profile's accounts; none when the file is missing.</summary>
    public static List<Account> Load(string profile)
    {
        var path = PathOf(profile);
        if (!File.Exists(path))
            return [];
        var text = Encoding.UTF8.GetString(new Blowfish().Decode(File.ReadAllBytes(path))).Trim('\0');
        return JsonSerializer.Deserialize<List<Account>>(text) ?? [];
    }
}
