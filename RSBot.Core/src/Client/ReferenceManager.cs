/*
 * Loads the game's reference data from the media text files under server_dep\silkroad\textdata:
 * tab-separated rows, "//" lines are comments, the first column is the service flag (only rows of
 * service 1 are kept, except for the shop goods and groups whose own Service field is read).
 */
using System.Globalization;
using RSBot.Core.Client.ReferenceObjects;

namespace RSBot.Core.Client;

/// <summary>
/// Load fills the tables below from the media files, and every lookup reads only them, so lookups
/// find nothing until Load has run. Shop goods are reached in steps: group code name, then its
/// mapped shops, then their tabs, then the goods of each tab.
/// </summary>
public sealed class ReferenceManager
{
    /// <summary>
    /// The trailing backslash lets a plain file name be appended to form the game path.
    /// </summary>
    private const string TextData = @"server_dep\silkroad\textdata\";

    public Dictionary<uint, RefObjItem> ItemData { get; } = new();
    public Dictionary<uint, RefObjChar> CharacterData { get; } = new();
    public Dictionary<uint, RefSkill> SkillData { get; } = new();
    public Dictionary<uint, RefSkillMastery> SkillMasteryData { get; } = new();
    public Dictionary<ushort, RefShopGroup> ShopGroups { get; } = new();
    /// <summary>
    /// Text key from column 1 to its text in column 2; a repeated key keeps the later row.
    /// </summary>
    private readonly Dictionary<string, string> _translations = new();
    private readonly Dictionary<string, RefScrapOfPackageItem> _scraps = new();
    /// <summary>
    /// Group and shop code names as listed, so one group may map to several shops.
    /// </summary>
    private readonly List<(string Group, string Shop)> _shopMapping = new();
    private readonly List<RefShop> _shops = new();
    private readonly List<RefShopTab> _tabs = new();
    private readonly List<RefShopGood> _goods = new();
    private readonly HashSet<ushort> _townRegions = new();

    public void Load()
    {
        // In every table, column 0 is the service flag and the fields start at column 1. A row
        // with too few columns or a non-numeric field throws, and Load stops at that row.
        foreach (var r in Rows("textdata_object.txt", true))
            _translations[r[1]] = r[2];
        foreach (var r in Rows("ItemData.txt", true))
            ItemData[U(r[1])] = new RefObjItem
            {
                ID = U(r[1]), CodeName = r[2], NameStrID = r[3], TypeID1 = B(r[4]), TypeID2 = B(r[5]), TypeID3 = B(r[6]),
                TypeID4 = B(r[7]), ReqLevel1 = B(r[8]), MaxStack = (ushort)U(r[9]), Price = ulong.Parse(r[10]),
                IsTrading = r[11] == "1", IconFile = r[12]
            };
        foreach (var r in Rows("CharacterData.txt", true))
            CharacterData[U(r[1])] = new RefObjChar
            { ID = U(r[1]), CodeName = r[2], NameStrID = r[3], TypeID1 = B(r[4]), TypeID2 = B(r[5]), TypeID3 = B(r[6]), TypeID4 = B(r[7]) };
        foreach (var r in Rows("SkillData.txt", true))
            SkillData[U(r[1])] = new RefSkill
            {
                ID = U(r[1]), Basic_Code = r[2], NameStrID = r[3], Basic_Group = r[4], Basic_Level = B(r[5]),
                ReqCommon_Mastery1 = (int)U(r[6]), ReqCommon_MasteryLevel1 = B(r[7]), ReqCommon_Mastery2 = (int)U(r[8]),
                ReqCommon_MasteryLevel2 = B(r[9]), ReqLearn_SP = (int)U(r[10]), UI_SkillTab = B(r[11]), UI_SkillPage = B(r[12]),
                UI_SkillColumn = B(r[13]), UI_SkillRow = B(r[14]), UI_IconFile = r[15]
            };
        foreach (var r in Rows("SkillMasteryData.txt", true))
            SkillMasteryData[U(r[1])] = new RefSkillMastery { ID = U(r[1]), NameStrID = r[2] };
        foreach (var r in Rows("RefScrapOfPackageItem.txt", true))
            _scraps[r[2]] = new RefScrapOfPackageItem { RefPackageItemCodeName = r[2], RefItemCodeName = r[3], Data = int.Parse(r[4]) };
        // All services are read here because Service is stored. GetRefShopGroup keeps only groups
        // with Service 1.
        foreach (var r in Rows("RefShopGroup.txt", false))
            ShopGroups[(ushort)U(r[2])] = new RefShopGroup { Service = B(r[0]), Id = (ushort)U(r[2]), CodeName = r[3], RefNPCCodeName = r[4] };
        foreach (var r in Rows("RefMappingShopGroup.txt", true))
            _shopMapping.Add((r[2], r[3]));
        foreach (var r in Rows("RefShop.txt", true))
            _shops.Add(new RefShop { Id = U(r[2]), CodeName = r[3] });
        foreach (var r in Rows("RefShopTab.txt", true))
            _tabs.Add(new RefShopTab { Id = U(r[2]), CodeName = r[3], RefShopCodeName = r[4] });
        // Goods of every service are kept, and GetRefShopGoods filters them to Service 1.
        foreach (var r in Rows("RefShopGoods.txt", false))
            _goods.Add(new RefShopGood { Service = B(r[0]), RefTabCodeName = r[2], RefPackageItemCodeName = r[3], SlotIndex = B(r[4]) });
        // A region row counts as a town when its column 3 is "1"; the region id is in column 1.
        foreach (var r in Rows("RefRegion.txt", true).Where(r => r[3] == "1"))
            _townRegions.Add((ushort)U(r[1]));
    }

    /// <summary>
    /// Scans every item and returns the first with that code name, or null when none matches.
    /// </summary>
    public RefObjItem GetRefItem(string codeName) => ItemData.Values.FirstOrDefault(i => i.CodeName == codeName);
    public RefObjItem GetRefItem(uint id) => ItemData.TryGetValue(id, out var item) ? item : null;
    public RefObjChar GetRefObjChar(uint id) => CharacterData.TryGetValue(id, out var record) ? record : null;
    public RefSkill GetRefSkill(uint id) => SkillData.TryGetValue(id, out var skill) ? skill : null;

    /// <summary>The scrap of a package: the item it holds and the count.</summary>
    public RefScrapOfPackageItem GetRefPackageItem(string packageCodeName)
        => packageCodeName != null && _scraps.TryGetValue(packageCodeName, out var scrap) ? scrap : null;

    /// <summary>
    /// An unknown or null key comes back unchanged, so callers always get something to show.
    /// </summary>
    public string GetTranslation(string key) => key != null && _translations.TryGetValue(key, out var text) ? text : key;

    public bool IsTownRegion(ushort regionId) => _townRegions.Contains(regionId);

    /// <summary>The shop group that the NPC serves.</summary>
    public RefShopGroup GetRefShopGroup(string npcCodeName)
        => ShopGroups.Values.FirstOrDefault(g => g.Service == 1 && g.RefNPCCodeName == npcCodeName);

    /// <summary>
    /// For example, a group mapped to two shops with three tabs in all yields the Service 1 goods
    /// of those three tabs.
    /// </summary>
    public List<RefShopGood> GetRefShopGoods(RefShopGroup group)
        => group.GetShops().SelectMany(s => s.GetTabs()).SelectMany(t => t.GetGoods()).Where(g => g.Service == 1).ToList();

    /// <summary>
    /// A mapped shop name with no RefShop row is dropped instead of yielding null; the order
    /// follows the mapping rows.
    /// </summary>
    internal List<RefShop> ShopsOf(string group)
        => _shopMapping.Where(m => m.Group == group).Select(m => _shops.FirstOrDefault(s => s.CodeName == m.Shop)).Where(s => s != null).ToList();

    internal List<RefShopTab> TabsOf(string shop) => _tabs.Where(t => t.RefShopCodeName == shop).ToList();

    internal List<RefShopGood> GoodsOf(string tab) => _goods.Where(g => g.RefTabCodeName == tab).ToList();

    private static IEnumerable<string[]> Rows(string file, bool serviceOnly)
    {
        var media = Game.MediaPk2.GetFile(TextData + file);
        // A missing file only logs a warning and yields no rows, so Load goes on with that table
        // empty.
        if (!media.Exists)
        {
            Log.Warn($"Media file {file} not found.");
            return [];
        }
        // Splitting on '\n' and trimming '\r' reads both LF and CRLF files. Empty lines and "//"
        // comment lines are skipped. ToList reads the whole file here.
        return media.ReadAllText().Split('\n').Select(l => l.TrimEnd('\r'))
            .Where(l => l.Length > 0 && !l.StartsWith("//"))
            .Select(l => l.Split('\t'))
            .Where(c => !serviceOnly || c[0] == "1").ToList();
    }

    /// <summary>
    /// The invariant culture keeps parsing independent of the machine's locale. A value beyond the
    /// type's range throws OverflowException; for B that means anything past 255.
    /// </summary>
    private static uint U(string text) => uint.Parse(text, CultureInfo.InvariantCulture);
    private static byte B(string text) => byte.Parse(text, CultureInfo.InvariantCulture);
}
