/*
 * Stand-in for the game server: the character's skills and masteries, the Curst hearts turned in at
 * a potion merchant, skills and masteries taken down with its potions, and the return scroll.
 * A skill needs the level below it known, its masteries' levels and its SP (0x70A1 -> 0xB0A1); a
 * mastery level costs MasteryCost SP and cannot pass the character's level (0x70A2 -> 0xB0A2).
 * A potion merchant's talk (0x7046 on the selected NPC with option 10, the hearts a potion takes ->
 * 0xB046) has option 5, asked twice: the offer (0x30D3), then ten hearts make one potion, as often
 * as the hearts go (0x30D5); option 6 opens the take-down (0x3204), where one potion takes one
 * skill level (0x7222 -> 0xB202) or one mastery level (0x7223 -> 0xB203) down and gives its SP
 * back; a mastery keeps the level its known skills need. Items change by 0xB034 SP_UPDATE_SLOT (64),
 * SP by 0x304E kind 2. A return scroll (0x704C -> 0xB04C) sends the character to the first town of
 * RefRegion.txt (0x34B5).
 * Errors: 1 unknown, 2 not now, 3 mastery level, 4 not enough SP, 5 no such item.
 */
namespace GameServer;

public sealed partial class World
{
    private List<string[]> _skills;

    /// <summary>The SkillData rows: [1] id, [4] chain, [5] level, [6]/[7] and [8]/[9] masteries and levels, [10] SP, [13] column.</summary>
    public List<string[]> SkillRows => _skills ??= Rows("SkillData.txt");

    public string[] Skill(uint id) => SkillRows.FirstOrDefault(r => r[1] == id.ToString());
}

public sealed partial class Session
{
    public const string HeartCode = "ITEM_QSP_ALL_POTION_1_02", PotionCode = "ITEM_QSP_ALL_POTION_1_01";

    public static uint MasteryCost(byte level) => level * 10u;

    private Npc _potionTalk;
    /// <summary>Option 5 answers given in this talk; -1 once the take-down is open.</summary>
    private int _talkStep;

    private bool InTalk => _potionTalk != null && _potionTalk == SelectedNpc;

    private static byte Num(string text) => byte.Parse(text);

    private int KnownLevel(string chain) =>
        Character.Skills.Select(World.Skill).Where(r => r?[4] == chain).Select(r => (int)Num(r[5])).DefaultIfEmpty(0).Max();

    private bool Reached(string mastery, string level) =>
        mastery == "0" || Character.Masteries.Any(m => m.Id.ToString() == mastery && m.Value >= Num(level));

    [Opcode(0x70A1)]
    private void LearnSkill(Reader reader)
    {
        var id = reader.UInt();
        var c = Character;
        var row = World.Skill(id);
        ushort error = row == null ? (ushort)1
            : KnownLevel(row[4]) != Num(row[5]) - 1 ? (ushort)2
            : !Reached(row[6], row[7]) || !Reached(row[8], row[9]) ? (ushort)3
            : c.SkillPoints < uint.Parse(row[10]) ? (ushort)4 : (ushort)0;
        if (error != 0)
        {
            Send(0xB0A1, new Writer().Byte(2).UShort(error));
            return;
        }

        c.Skills.RemoveAll(s => World.Skill(s)?[4] == row[4]);
        c.Skills.Add(id);
        c.SkillPoints -= uint.Parse(row[10]);
        Send(0xB0A1, new Writer().Byte(1).UInt(id));
        SendSkillPoints();
    }

    [Opcode(0x70A2)]
    private void LearnMastery(Reader reader)
    {
        var id = reader.UInt();
        reader.Byte();
        var c = Character;
        var mastery = c.Masteries.FirstOrDefault(m => m.Id == id);
        var level = (byte)((mastery?.Value ?? 0) + 1);
        ushort error = World.Rows("SkillMasteryData.txt").All(r => r[1] != id.ToString()) ? (ushort)1
            : level > c.Level ? (ushort)3 : c.SkillPoints < MasteryCost(level) ? (ushort)4 : (ushort)0;
        if (error != 0)
        {
            Send(0xB0A2, new Writer().Byte(2).UShort(error));
            return;
        }

        if (mastery == null)
            c.Masteries.Add(mastery = new Level { Id = id });
        mastery.Value = level;
        c.SkillPoints -= MasteryCost(level);
        Send(0xB0A2, new Writer().Byte(1).UInt(id).Byte(level));
        SendSkillPoints();
    }

    [Opcode(0x7046)]
    private void TalkPotionMerchant(Reader reader)
    {
        var id = reader.UInt();
        if (reader.Byte() != 10)
            return;
        _potionTalk = SelectedNpc?.UniqueId == id && SelectedNpc.Code.Contains("_POTION") ? SelectedNpc : null;
        _talkStep = 0;
        Send(0xB046, _potionTalk != null ? new Writer().Byte(1) : new Writer().Byte(2).UShort(2));
    }

    [Opcode(0x30D4)]
    private void TalkOption(Reader reader)
    {
        var option = reader.Byte();
        if (option == 6)
        {
            var open = InTalk;
            if (open)
                _talkStep = -1;
            Send(0x3204, open ? new Writer().Byte(1) : new Writer().Byte(2).UShort(2));
            return;
        }

        if (option != 5)
            return;
        if (InTalk && _talkStep == 0)
        {
            _talkStep = 1;
            Send(0x30D3, new Writer().Byte(1));
            return;
        }

        var potions = Count(HeartCode) / 10;
        if (!InTalk || _talkStep != 1 || potions == 0)
        {
            Send(0x30D5, new Writer().Byte(2).UShort((ushort)(potions == 0 ? 5 : 2)));
            return;
        }

        Change(HeartCode, -10 * potions);
        Change(PotionCode, potions);
        _talkStep = 0;
        Send(0x30D5, new Writer().Byte(1));
    }

    /// <summary>The error of a take-down with that potion, 0 when it may go on.</summary>
    private ushort TakeDownError(uint potionId) =>
        !InTalk || _talkStep >= 0 ? (ushort)2 : potionId != World.ItemId(PotionCode) || Count(PotionCode) == 0 ? (ushort)5 : (ushort)0;

    [Opcode(0x7222)]
    private void WithdrawSkill(Reader reader)
    {
        var error = TakeDownError(reader.UInt());
        var id = reader.UInt();
        var c = Character;
        var row = World.Skill(id);
        if (error == 0 && (row == null || !c.Skills.Contains(id)))
            error = 1;
        if (error != 0)
        {
            Send(0xB202, new Writer().Byte(2).UShort(error));
            return;
        }

        c.Skills.Remove(id);
        var below = World.SkillRows.Where(r => r[4] == row[4] && Num(r[5]) == Num(row[5]) - 1).OrderBy(r => r[13] == "255").FirstOrDefault();
        if (below != null)
            c.Skills.Add(uint.Parse(below[1]));
        c.SkillPoints += uint.Parse(row[10]);
        Change(PotionCode, -1);
        SendSkillPoints();
        Send(0xB202, new Writer().Byte(1));
    }

    [Opcode(0x7223)]
    private void WithdrawMastery(Reader reader)
    {
        var error = TakeDownError(reader.UInt());
        var id = reader.UInt().ToString();
        var level = reader.Byte();
        var c = Character;
        var mastery = c.Masteries.FirstOrDefault(m => m.Id.ToString() == id);
        if (error == 0 && (mastery == null || mastery.Value != level + 1))
            error = 1;
        else if (error == 0 && c.Skills.Select(World.Skill).Any(r => r != null && (r[6] == id && Num(r[7]) > level || r[8] == id && Num(r[9]) > level)))
            error = 3;
        if (error != 0)
        {
            Send(0xB203, new Writer().Byte(2).UShort(error));
            return;
        }

        c.SkillPoints += MasteryCost(mastery.Value);
        mastery.Value = level;
        Change(PotionCode, -1);
        SendSkillPoints();
        Send(0xB203, new Writer().Byte(1).UInt(mastery.Id).Byte(level));
    }

    private int Count(string code) => Character.Inventory.Where(i => i.Code == code).Sum(i => i.Amount);

    /// <summary>Adds to or takes from the item's stack (a new one in the first free slot) and tells the bot.</summary>
    private void Change(string code, int delta)
    {
        var items = Character.Inventory;
        var item = items.FirstOrDefault(i => i.Code == code);
        if (item == null)
            items.Add(item = new Item { Code = code, Slot = (byte)Enumerable.Range(13, Character.Capacity - 13).First(s => items.All(i => i.Slot != s)) });
        item.Amount = (ushort)(item.Amount + delta);
        if (item.Amount == 0)
            items.Remove(item);
        Send(0xB034, new Writer().Byte(1).Byte(64).Byte(item.Slot).Int(0).UInt(World.ItemId(code)).UShort(item.Amount));
    }

    private void SendSkillPoints() => Send(0x304E, new Writer().Byte(2).UInt(Character.SkillPoints));
}
