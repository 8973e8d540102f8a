/*
 * Stand-in for the game server: the login and what a character sees on entering the game.
 * 0x6103 login: string username, string password, string character. A wrong account, password or
 * character gets 0xA103 [2, string reason]; otherwise 0xA103 [1], the character data 0x3013, a
 * spawn 0x3015 for each NPC and player, and the fatigue reading 0x3123 every
 * FatigueIntervalSeconds, computed from the time played (11-byte record: uint seconds, five
 * unused bytes, byte full-exp hours, byte reward hours).
 */
namespace GameServer;

public sealed partial class Session
{
    private DateTime _loginUtc;
    private Timer _fatigue;

    [Opcode(0x6103)]
    private void Login(Reader reader)
    {
        var username = reader.String();
        var password = reader.String();
        var name = reader.String();
        var account = World.Accounts.FirstOrDefault(a => a.Username == username);
        var refusal = account == null ? "No such account."
            : account.Password != password ? "Wrong password."
            : !account.Characters.Contains(name) ? "No such character on this account."
            : null;
        if (refusal != null)
        {
            Send(0xA103, new Writer().Byte(2).String(refusal));
            return;
        }

        Character = World.Characters.First(c => c.Name == name);
        Send(0xA103, new Writer().Byte(1));
        SendCharacterData();
        foreach (var npc in World.Npcs)
            Send(0x3015, new Writer().Byte(1).UInt(npc.UniqueId).UInt(World.ModelId(npc.Code)).Position(npc.Position));
        foreach (var player in World.Players)
            Send(0x3015, new Writer().Byte(2).UInt(player.UniqueId).UInt(player.Model).Position(player.Position)
                .String(player.Name).Byte((byte)(player.Dead ? 2 : 1)));

        _loginUtc = DateTime.UtcNow;
        _fatigue = new Timer(_ => SendFatigue(), null, 0, World.FatigueIntervalSeconds * 1000);
        Entered();
    }

    partial void Entered();

    private void SendCharacterData()
    {
        var c = Character;
        var w = new Writer().UInt(c.UniqueId).UInt(c.Model).String(c.Name).Byte(c.Level).Byte(c.Race).ULong(c.Gold)
            .UInt(c.SkillPoints).UInt(c.Health).UInt(c.MaximumHealth).UInt(c.Mana).UInt(c.MaximumMana)
            .Position(c.Position).Byte(c.Capacity).Byte((byte)c.Inventory.Count);
        foreach (var item in c.Inventory)
            w.Byte(item.Slot).UInt(World.ItemId(item.Code)).UShort(item.Amount);
        w.Byte((byte)c.Masteries.Count);
        foreach (var mastery in c.Masteries)
            w.UInt(mastery.Id).Byte(mastery.Value);
        w.Byte((byte)c.Skills.Count);
        foreach (var skill in c.Skills)
            w.UInt(skill);
        w.Byte((byte)c.Buffs.Count);
        foreach (var buff in c.Buffs)
            w.UInt(buff);
        w.Byte((byte)(c.Dead ? 2 : 1));
        Send(0x3013, w);
    }

    private void SendFatigue()
    {
        var c = Character;
        var seconds = c.PlayedSeconds + (uint)(DateTime.UtcNow - _loginUtc).TotalSeconds;
        Send(0x3123, new Writer().UInt(seconds).Bytes(new byte[5]).Byte(c.FatigueFullHours).Byte(c.FatigueRewardHours));
    }

    partial void Closed()
    {
        _fatigue?.Dispose();
        if (Character != null)
            Character.PlayedSeconds += (uint)(DateTime.UtcNow - _loginUtc).TotalSeconds;
    }
}
