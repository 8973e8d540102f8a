/*
 * Stand-in for the game server's world: accounts, characters with their bags, gold, SP,
 * masteries, skills and storage, NPCs and other players, loaded from world.json. Item, skill and
 * package ids come from the same media textdata the bot reads.
 */
using System.Text.Json;

namespace GameServer;

public sealed class Place
{
    public ushort Region { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }

    /// <summary>Metres between two places (regions are 192 m wide, ten units a metre).</summary>
    public double DistanceTo(Place other)
    {
        double Wx(Place p) => (p.Region & 0xFF) * 192d + p.X / 10d;
        double Wy(Place p) => ((p.Region >> 8) & 0x7F) * 192d + p.Y / 10d;
        return Math.Sqrt(Math.Pow(Wx(this) - Wx(other), 2) + Math.Pow(Wy(this) - Wy(other), 2));
    }
}

public sealed class Account
{
    public string Username { get; set; }
    public string Password { get; set; }
    public List<string> Characters { get; set; } = new();
}

public sealed class Item
{
    public byte Slot { get; set; }
    public string Code { get; set; }
    public ushort Amount { get; set; }
    /// <summary>Durability lost, in percent; a smith repairs it (Session.Shop.cs).</summary>
    public byte Wear { get; set; }
}

public sealed class Level
{
    public uint Id { get; set; }
    public byte Value { get; set; }
}

public sealed class CharacterState
{
    public string Name { get; set; }
    public uint UniqueId { get; set; }
    public uint Model { get; set; }
    public byte Level { get; set; }
    public byte Race { get; set; }
    public ulong Gold { get; set; }
    public uint SkillPoints { get; set; }
    public uint Health { get; set; }
    public uint MaximumHealth { get; set; }
    public uint Mana { get; set; }
    public uint MaximumMana { get; set; }
    public Place Position { get; set; }
    public byte Capacity { get; set; }
    public List<Item> Inventory { get; set; } = new();
    public List<Level> Masteries { get; set; } = new();
    public List<uint> Skills { get; set; } = new();
    public List<uint> Buffs { get; set; } = new();
    public bool Dead { get; set; }
    public List<Item> Storage { get; set; } = new();
    public ulong StorageGold { get; set; }
    /// <summary>Seconds played before this login, and the two fatigue limits in hours.</summary>
    public uint PlayedSeconds { get; set; }
    public byte FatigueFullHours { get; set; }
    public byte FatigueRewardHours { get; set; }
}

public sealed class Npc
{
    public uint UniqueId { get; set; }
    public string Code { get; set; }
    public Place Position { get; set; }
}

public sealed class OtherPlayer
{
    public uint UniqueId { get; set; }
    public string Name { get; set; }
    public uint Model { get; set; }
    public Place Position { get; set; }
    public bool Dead { get; set; }
}

public sealed partial class World
{
    public List<Account> Accounts { get; set; } = new();
    public List<CharacterState> Characters { get; set; } = new();
    public List<Npc> Npcs { get; set; } = new();
    public List<OtherPlayer> Players { get; set; } = new();
    /// <summary>Seconds between two fatigue readings.</summary>
    public int FatigueIntervalSeconds { get; set; } = 30;

    private Dictionary<string, string[]> _items = new();
    private Dictionary<string, uint> _models = new();
    public string MediaPath { get; private set; }

    public static World Load(string file, string mediaPath)
    {
        var world = JsonSerializer.Deserialize<World>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        world.MediaPath = mediaPath;
        world._items = world.Rows("ItemData.txt").ToDictionary(r => r[2]);
        world._models = world.Rows("CharacterData.txt").ToDictionary(r => r[2], r => uint.Parse(r[1]));
        return world;
    }

    /// <summary>The service rows of a media textdata file, split at tabs.</summary>
    public List<string[]> Rows(string file)
    {
        var path = Path.Combine(MediaPath, "server_dep", "silkroad", "textdata", file);
        return File.ReadAllLines(path).Where(l => l.Length > 0 && !l.StartsWith("//"))
            .Select(l => l.TrimEnd('\r').Split('\t')).Where(c => c[0] == "1").ToList();
    }

    public uint ItemId(string code) => uint.Parse(_items[code][1]);
    public string[] ItemRow(string code) => _items[code];
    public string ItemCode(uint id) => _items.Values.First(r => uint.Parse(r[1]) == id)[2];
    public uint ModelId(string code) => _models[code];
}
