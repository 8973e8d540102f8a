/*
 * Converts between RSBot's Blowfish-encoded account files, which hold a JSON array of entries, and
 * ManagedAccount objects. Read turns a whole file into accounts tagged with the profile they came
 * from, and Write replaces a file with a single entry built from one account.
 */
using RSBot.Core.Network.Protocol;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace JalleLin;
internal static class AccountFileCodec {
    public static List<ManagedAccount> Read(string path, string profile)
    {
        // A missing file, or any decode or parse failure in the catch below, yields an empty list
        // rather than an exception.
        if (!File.Exists(path)) return [];
        try
        {
            var data = new Blowfish().Decode(File.ReadAllBytes(path));
            // NUL characters at both ends are trimmed before parsing, entries with a blank
            // username are dropped, and null character fields become empty.
            return (JsonSerializer.Deserialize<List<AccountFile>>(Encoding.UTF8.GetString(data).Trim('\0')) ?? [])
                .Where(x => !string.IsNullOrWhiteSpace(x.Username))
                .Select(x => new ManagedAccount
                {
                    Username = x.Username,
                    Password = x.Password,
                    Server = "SRO GARLAFEN",
                    Character = x.SelectedCharacter ?? "",
                    Characters = x.Characters ?? [],
                    SourceProfile = profile
                })
                .ToList();
        }
        catch { return []; }
    }
    public static void Write(string path, ManagedAccount account)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is overwritten with only this account, and unset fields such as channel keep
        // the AccountFile defaults.
        var value = JsonSerializer.Serialize(new List<AccountFile>
        {
            new()
            {
                Username = account.Username,
                Password = account.Password,
                SelectedCharacter = account.Character,
                Characters = account.Characters
            }
        });
        File.WriteAllBytes(path, new Blowfish().Encode(Encoding.UTF8.GetBytes(value)));
    }
    private sealed class AccountFile
    {
        public string Username {get; set;} = "";
        public string Password {get; set;} = "";
        public string SecondaryPassword {get; set;} = "";
        public byte Channel {get; set;} = 1;
        public string Servername {get; set;} = "SRO GARLAFEN";
        public string SelectedCharacter {get; set;} = "";
        public List<string> Characters {get; set;} = [];
    }
}
