/*
 * The game's reference records, read from the media text files by ReferenceManager.
 */
namespace RSBot.Core.Client.ReferenceObjects;

/// <summary>
/// Reference records of the game's characters, items, skills, masteries, packages and shops.
/// Display names go through Game.ReferenceManager.GetTranslation by NameStrID. The shop records
/// link by code name: a shop group asks the reference manager for its shops, a shop for its tabs
/// and a tab for its goods, on every call.
/// </summary>
public class RefObjCommon
{
    public uint ID { get; set; }
    public string CodeName { get; set; }
    public string NameStrID { get; set; }
    public byte TypeID1 { get; set; }
    public byte TypeID2 { get; set; }
    public byte TypeID3 { get; set; }
    /// <summary>
    /// Tid packs these four; for example TypeID1 3, TypeID2 1, TypeID3 1 and TypeID4 2 give 12 | 32
    /// | 128 | 4096 = 4268.
    /// </summary>
    public byte TypeID4 { get; set; }

    /// <summary>The type ids packed as the client packs them: TypeID1 to TypeID4 from the low bits up.</summary>
    public ushort Tid => (ushort)(TypeID1 << 2 | TypeID2 << 5 | TypeID3 << 7 | TypeID4 << 11);

    /// <summary>The translated name, or the code name when the media has none; with code, both.</summary>
    public string GetRealName(bool withCode = false)
    {
        var name = Game.ReferenceManager.GetTranslation(NameStrID);
        // A translation that only echoes NameStrID back counts as missing, just like an empty one.
        if (string.IsNullOrEmpty(name) || name == NameStrID)
            name = CodeName;
        // A name that is already CodeName is not doubled, so withCode gives "CODE" rather than
        // "CODE (CODE)".
        return withCode && name != CodeName ? $"{name} ({CodeName})" : name;
    }
}

public sealed class RefObjChar : RefObjCommon
{
}

public sealed class RefObjItem : RefObjCommon
{
    public byte ReqLevel1 { get; set; }
    /// <summary>
    /// WindowBuy caps one purchase at this and counts 0 as 1, so asking for 500 of a good with
    /// MaxStack 250 sends 250.
    /// </summary>
    public ushort MaxStack { get; set; }
    public ulong Price { get; set; }
    public bool IsTrading { get; set; }
    public string IconFile { get; set; }
    /// <summary>Expendables (type 3, 3) stack in the bag, even those whose stack holds one.</summary>
    public bool IsStackable => TypeID1 == 3 && TypeID2 == 3;
    public bool IsAmmunition => TypeID2 == 3 && TypeID3 == 4;
}

public sealed partial class RefSkill
{
    public uint ID { get; set; }
    public string Basic_Code { get; set; }
    public string NameStrID { get; set; }
    public string Basic_Group { get; set; }
    public byte Basic_Level { get; set; }
    public int ReqCommon_Mastery1 { get; set; }
    public byte ReqCommon_MasteryLevel1 { get; set; }
    public int ReqCommon_Mastery2 { get; set; }
    public byte ReqCommon_MasteryLevel2 { get; set; }
    public int ReqLearn_SP { get; set; }
    public byte UI_SkillTab { get; set; }
    public byte UI_SkillPage { get; set; }
    public byte UI_SkillColumn { get; set; }
    public byte UI_SkillRow { get; set; }
    public string UI_IconFile { get; set; }

    public string GetRealName()
    {
        var name = Game.ReferenceManager.GetTranslation(NameStrID);
        // The same fallback as RefObjCommon, here to Basic_Code, with no form that adds the code.
        return string.IsNullOrEmpty(name) || name == NameStrID ? Basic_Code : name;
    }
}

public sealed class RefSkillMastery
{
    public uint ID { get; set; }
    public string NameStrID { get; set; }
    /// <summary>
    /// There is no fallback here, so whatever GetTranslation returns for NameStrID is the name.
    /// </summary>
    public string Name => Game.ReferenceManager.GetTranslation(NameStrID);
}

public sealed class RefPackageItem
{
    public uint ID { get; set; }
    public string CodeName { get; set; }
}

/// <summary>What a package holds: one item and its count (Data).</summary>
public sealed class RefScrapOfPackageItem
{
    public string RefPackageItemCodeName { get; set; }
    public string RefItemCodeName { get; set; }
    public int Data { get; set; }
}

public sealed class RefShopGroup
{
    public ushort Id { get; set; }
    public string CodeName { get; set; }
    public byte Service { get; set; }
    public string RefNPCCodeName { get; set; }

    public List<RefShop> GetShops() => Game.ReferenceManager.ShopsOf(CodeName);
}

public sealed class RefShop
{
    public uint Id { get; set; }
    public string CodeName { get; set; }

    public List<RefShopTab> GetTabs() => Game.ReferenceManager.TabsOf(CodeName);
}

public sealed class RefShopTab
{
    public uint Id { get; set; }
    public string CodeName { get; set; }
    public string RefShopCodeName { get; set; }

    public List<RefShopGood> GetGoods() => Game.ReferenceManager.GoodsOf(CodeName);
}

public sealed class RefShopGood
{
    /// <summary>
    /// IsShopNpc counts an NPC as a shop only when some good of its tabs has Service 1.
    /// </summary>
    public byte Service { get; set; }
    public string RefTabCodeName { get; set; }
    public string RefPackageItemCodeName { get; set; }
    /// <summary>
    /// WindowBuy sends this right after the tab's index among the NPC's tabs.
    /// </summary>
    public byte SlotIndex { get; set; }
}
