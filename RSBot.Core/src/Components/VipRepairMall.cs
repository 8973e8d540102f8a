/*
 * Buys selected item-mall packages one at a time under a single lock, and keeps at most one
 * purchase or ticket use in flight. LoadProducts turns each fixed item code into a shop route and
 * a package id from the game's reference data, and Arm turns a selection into an ordered list of
 * orders. Tick runs on every tick: it starts a batch for an order whose item has run out, checks
 * free bag slots and sends the purchase. RewritePurchaseForClient checks the server reply and
 * swaps it for an inventory update, and InventoryApplied completes the purchase once that exact
 * packet is applied. A timeout or an unverified reply sets a reconnect lock, and the pet-transfer
 * methods share the same busy flags.
 */
using RSBot.Core.Client;
using RSBot.Core.Client.ReferenceObjects;
using RSBot.Core.Event;
using RSBot.Core.Network;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Skill;
using System;
using System.Linq;

namespace RSBot.Core.Components;

/// <summary>Tự mua các vật phẩm F10 đã chọn và xác nhận đúng gói/buff/phản hồi trước khi tiếp tục.</summary>
public static class VipRepairMall
{
    /// <summary>
    /// A mall good and its resolved route. A non-null Error marks it unusable, and LoadProducts
    /// fills the route fields only after every check has passed.
    /// </summary>
    public sealed class Product
    {
        public string ItemCode { get; internal set; }
        /// <summary>
        /// This code is looked up both in the package rows and among the shop goods.
        /// </summary>
        public string PackageCode => "PACKAGE_" + ItemCode;
        public RefObjItem Item { get; internal set; }
        /// <summary>
        /// Quiver and bolt get fixed display names. Other items use their real name, or the code
        /// when Item is null.
        /// </summary>
        public string Name => ItemCode == "ITEM_MALL_QUIVER"
            ? "Tên (Cung – Trung Hoa)"
            : ItemCode == "ITEM_MALL_BOLT"
                ? "Tên (Nỏ – Châu Âu)"
                : Item?.GetRealName(false) ?? ItemCode;
        /// <summary>
        /// ShopGroup, Group, Tab and Slot are written into the purchase payload and compared again
        /// in replies by MatchesRoute. Group and Tab are list indexes taken at load time.
        /// </summary>
        internal ushort ShopGroup;
        internal byte Group, Tab, Slot;
        /// <summary>
        /// Count of items in one package, kept within 1 and MaxStack. It becomes the amount in the
        /// inventory update that is built for the client.
        /// </summary>
        public ushort BundleSize { get; internal set; }
        internal uint PackageId;
        public string Error { get; internal set; }
        public bool Available => string.IsNullOrEmpty(Error);
    }

    /// <summary>
    /// A selected product and the number of packages to buy in each batch once it runs out.
    /// </summary>
    private sealed class Order
    {
        public Product Product;
        public int Packages;
    }

    /// <summary>
    /// The only accepted codes. Selections with any other key are rejected, and the config keys are
    /// built from these.
    /// </summary>
    private static readonly string[] ItemCodes =
    [
        "ITEM_MALL_REPAIR_HAMMER","ITEM_MALL_RETURN_SCROLL_HIGH_SPEED","ITEM_MALL_REVERSE_RETURN_SCROLL","ITEM_MALL_RESURRECTION_60P_SCROLL",
        "ITEM_MALL_HP_SUPERSET_2_BAG","ITEM_MALL_HP_SUPERSET_3_BAG","ITEM_MALL_HP_SUPERSET_4_BAG","ITEM_MALL_MP_SUPERSET_2_BAG",
        "ITEM_MALL_MP_SUPERSET_3_BAG","ITEM_MALL_MP_SUPERSET_4_BAG",
        "ITEM_MALL_QUIVER","ITEM_MALL_BOLT","ITEM_MALL_PREMIUM_GOLDTIME"
    ];
    public const string PremiumCode = "ITEM_MALL_PREMIUM_GOLDTIME";
    /// <summary>
    /// Persisted flags, so an unconfirmed ticket use or premium purchase still blocks a repeat
    /// after a restart.
    /// </summary>
    private const string PremiumUnconfirmed = "RSBot.Items.VipMall.PremiumUnconfirmed";
    private const string PremiumPurchaseUnconfirmed = "RSBot.Items.VipMall.PremiumPurchaseUnconfirmed";
    /// <summary>
    /// Guards all mutable state below, and every public entry point takes it.
    /// </summary>
    private static readonly object Sync = new();
    private static Product[] _products = [];
    private static Order[] _orders = [];
    private static DateTime _premiumUseSent;
    /// <summary>
    /// Set when a ticket use is sent. Cleared when the buff appears or after 15 seconds.
    /// </summary>
    private static bool _premiumUsePending, _petTransfer, _initialized;
    private static string _status = "Chưa bật tự mua.";
    /// <summary>
    /// Once set, Arm and RestoreSelections refuse until ResetSession clears it.
    /// </summary>
    private static bool _armed, _needsReconnect;
    /// <summary>
    /// _remaining is the number of packages left in the current batch at _orderIndex. At 0, Tick
    /// picks a new batch.
    /// </summary>
    private static int _orderIndex, _remaining;
    /// <summary>
    /// _inventoryUpdate is the packet built for _pending. _lastReceipt holds the last accepted
    /// reply, so an identical copy is dropped.
    /// </summary>
    private static Product _pending; private static Packet _inventoryUpdate; private static byte[] _lastReceipt;
    /// <summary>
    /// _sent starts the 15-second purchase timeout. _next is the earliest time of the next action.
    /// </summary>
    private static DateTime _sent, _next;

    /// <summary>Giữ khóa chuyển đồ từ Pet; dùng chung một khóa với mua F10.</summary>
    public static bool BeginPetTransfer()
    {
        lock (Sync)
        {
            // Refuses while a purchase, a ticket use or another transfer is running, so transfers
            // and purchases never overlap.
            if (_pending != null || _premiumUsePending || _petTransfer) return false;
            _petTransfer = true;
            return true;
        }
    }

    public static void EndPetTransfer(bool confirmed)
    {
        lock (Sync)
        {
            // Two seconds pass before the next action. An unconfirmed transfer leaves the bag
            // contents uncertain, so buying is locked.
            _petTransfer = false; _next = DateTime.UtcNow.AddSeconds(2);
            if (!confirmed) RequireReconnect("Chưa xác nhận chuyển đồ từ pet. Không mua F10 để tránh giao dịch chồng nhau.");
        }
    }

    public static string Status { get { lock (Sync) return _status; } }
    public static bool Armed { get { lock (Sync) return _armed; } }
    public static bool Busy { get { lock (Sync) return _pending != null || _premiumUsePending; } }
    public static bool PetTransferPending { get { lock (Sync) return _petTransfer; } }
    /// <summary>
    /// LoadProducts replaces the array instead of changing it, so a caller keeps a consistent
    /// snapshot.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Product> Products { get { lock (Sync) return System.Array.AsReadOnly(_products); } }

    /// <summary>
    /// Ammunition still counts as supplied while the ability pet holds any ammunition with the same
    /// TypeID4.
    /// </summary>
    private static bool PetHasAmmunition(Product product)
    {
        if (!product.Item.IsAmmunition) return false;
        var pet = Game.Player.AbilityPet;
        return pet != null && pet.Inventory.Any(i => i.Amount > 0 && i.Record != null && i.Record.IsAmmunition && i.Record.TypeID4 == product.Item.TypeID4);
    }

    /// <summary>Dành quyền chung cho đạn F10 và Pet; trả false nếu một lượt khác đang thao tác.</summary>
    public static bool TryReserveInventoryAction(int cooldownMilliseconds)
    { lock (Sync) { if (_pending != null || _premiumUsePending || _petTransfer) return false; DateTime until = DateTime.UtcNow.AddMilliseconds(System.Math.Max(0, cooldownMilliseconds)); if (until > _next) _next = until; return true; } }

    public static void Initialize()
    {
        // Subscribes once; later calls return at once.
        if (_initialized) { return; } _initialized = true;
        // OnStartBot re-arms the saved selections. Disconnecting or entering the game resets the
        // session.
        EventManager.SubscribeEvent("OnTick", Tick); EventManager.SubscribeEvent("OnStartBot", RestoreSelections); EventManager.SubscribeEvent("OnLoadGameData", LoadProducts); EventManager.SubscribeEvent("OnAgentServerDisconnected", ResetSession); EventManager.SubscribeEvent("OnEnterGame", ResetSession);
    }
    private static void ResetSession()
    {
        lock (Sync)
        {
            // Clears all in-flight state and the reconnect lock. With _pending null, a late reply
            // to an old purchase passes through unchanged.
            Stop("Đã đổi phiên. Tự mua các món đã chọn khi Start Bot."); _pending = null; _inventoryUpdate = null; _lastReceipt = null;
            _premiumUsePending = false; _petTransfer = false; _needsReconnect = false; _next = DateTime.MinValue;
        }
    }

    public static void RestoreSelections()
    {
        lock (Sync)
        {
            if (_armed || _pending != null || _premiumUsePending || _needsReconnect || !Game.Ready || !BotAuthorization.HasCapability("vip.mall")) { return; }
            // The stored package count is clamped to 1..10: a stored 25 becomes 10, and a stored 0
            // becomes 1.
            var selected = ItemCodes.Where(code => PlayerConfig.Get("RSBot.Items.VipMall." + code + ".Selected", false)).ToDictionary(code => code, code => System.Math.Clamp(PlayerConfig.Get("RSBot.Items.VipMall." + code + ".Packages", 1), 1, 10));
            if (selected.Count > 0) Arm(selected);
        }
    }

    public static void LoadProducts()
    {
        lock (Sync)
        {
            // Orders and _pending refer to these Product objects, so they are not replaced while
            // in use.
            if (_armed || _pending != null) return;
            // Every product starts with an error, so any failure below leaves it unavailable.
            var products = ItemCodes.Select(code => new Product { ItemCode = code, Error = "Chưa đọc được dữ liệu F10." }).ToArray();
        try
        {
            // Keeps package rows whose first column is "1". Column 3 is matched to the package
            // code, and column 2 is read as the id.
            string[][] packages = Game.MediaPk2.GetFile(@"server_dep\silkroad\textdata\RefPackageItem.txt").ReadAllText()
                .Split('\n').Select(l => l.Trim().Split('\t')).Where(c => c.Length > 3 && c[0] == "1").ToArray();
            // Single needs exactly one such mall group. Otherwise the outer catch leaves every
            // product with its initial error.
            var malls = Game.ReferenceManager.ShopGroups.Values.Single(g => g.CodeName == "GROUP_MALL" && g.Service == 1);
            var tabs = malls.GetShops(); foreach (var p in products) try
            {
                p.Item = Game.ReferenceManager.GetRefItem(p.ItemCode);
                var package = Game.ReferenceManager.GetRefPackageItem(p.PackageCode);
                // Uses the package's Data as the item count. The premium ticket, with Data 0 and
                // MaxStack 1, counts as 1.
                int packaged = p.ItemCode == PremiumCode && package?.Data == 0 && p.Item?.MaxStack == 1 ? 1 : package?.Data ?? 0;
                // Any failed item or package check throws, which marks only this product
                // unavailable.
                if (p.Item == null || !p.Item.IsStackable || p.Item.TypeID2 != 3 || p.Item.TypeID3 == 11 || p.Item.TypeID3 == 14 || p.Item.IsTrading || package == null || package.RefItemCodeName != p.ItemCode || packaged < 1 || packaged > ushort.MaxValue || packaged > p.Item.MaxStack) throw new System.InvalidOperationException();
                // Exactly one package row must match, and its id must parse to a non-zero number.
                if (!uint.TryParse(packages.Single(r => r[3] == p.PackageCode)[2], out uint packageId) || packageId == 0) throw new System.InvalidOperationException();
                var routes = new System.Collections.Generic.List<(int Group, int Tab, byte Slot)>();
                // Collects every service-enabled good that sells this package, across all shops
                // and tabs, as a shop index, tab index and slot.
                for (int g = 0; g < tabs.Count; g++) { var shopTabs = tabs[g].GetTabs(); for (int t = 0; t < shopTabs.Count; t++) foreach (var good in shopTabs[t].GetGoods().Where(x => x.Service == 1 && x.RefPackageItemCodeName == p.PackageCode)) routes.Add((g, t, good.SlotIndex)); }
                // The package must be sold at exactly one place. The checked casts throw on
                // overflow, so a tab index of 300 makes the product unavailable.
                var route = routes.Single(); p.ShopGroup = checked((ushort)malls.Id); p.Group = checked((byte)route.Group); p.Tab = checked((byte)route.Tab); p.Slot = route.Slot; p.BundleSize = checked((ushort)packaged); p.PackageId = packageId; p.Error = null;
            } catch { p.Error = "Không xác định được một gói F10 hợp lệ cho vật phẩm này."; }
        }
        catch { }
            // Published even after a failed read, so the products always show the latest attempt.
            _products = products;
        }
    }

    public static bool Arm(System.Collections.Generic.IReadOnlyDictionary<string, int> selections)
    {
        lock (Sync)
        {
            // Also waits out the _next cooldown.
            if (_armed || _pending != null || _premiumUsePending || _needsReconnect || DateTime.UtcNow < _next || !Game.Ready || !BotAuthorization.HasCapability("vip.mall")) return false;
            // A single bad count or unknown code rejects the whole selection.
            if (selections == null || selections.Count == 0 || selections.Any(s => s.Value < 1 || s.Value > 10 || !ItemCodes.Contains(s.Key))) return false;
            // Reloads products so the orders refer to fresh objects. Monitor locks are re-entrant,
            // so the nested lock is taken again.
            LoadProducts();
            var configured = new System.Collections.Generic.List<Order>();
            foreach (var product in _products) if (selections.TryGetValue(product.ItemCode, out int n)) {
                    // One unavailable or unbuyable selection cancels arming, and _armed stays
                    // false.
                    if (!product.Available || !CanBuy(product)) { _status = "Không thể mua " + product.Name + ": kiểm tra dữ liệu, cấp độ và chủng tộc."; return false; }
                    // The premium ticket always buys one package per batch, whatever count was
                    // chosen.
                    configured.Add(new Order { Product = product, Packages = product.ItemCode == PremiumCode ? 1 : n });
            }
            // Orders with TypeID3 1 come first, then ammunition, then the rest. OrderBy is stable,
            // so ties keep the product order.
            _orders = configured.OrderBy(o => o.Product.Item.TypeID3 == 1 ? 0 : (o.Product.Item.IsAmmunition ? 1 : 2)).ToArray();
            _orderIndex = 0; _remaining = 0; _armed = true; _status = "Đã bật; mua các món được chọn khi hết và bot đang chạy.";
            return true;
        }
    }

    public static void Stop(string reason)
    {
        // Only disarms. A purchase already pending must still be confirmed or time out.
        lock (Sync) { _armed = false; _remaining = 0; _status = reason; }
    }

    /// <summary>
    /// Checks level and race only. Bag space is checked in Tick.
    /// </summary>
    public static bool CanBuy(Product product)
    {
        if (!Game.Ready || Game.Player == null || product.Item == null) return false;
        if (product.Item.ReqLevel1 > Game.Player.Level) return false;
        if (product.ItemCode == "ITEM_MALL_QUIVER" && Game.Player.Race != ObjectCountry.Chinese) return false;
        if (product.ItemCode == "ITEM_MALL_BOLT" && Game.Player.Race != ObjectCountry.Europe) return false;
        return true;
    }

    /// <summary>
    /// Sums slots 13 and above, plus slot 7 for ammunition. Any ammunition with the same TypeID4
    /// counts, so another stack of that type keeps the count above zero.
    /// </summary>
    public static int Count(Product product) => Game.Player.Inventory.Where(i =>
        i.Record != null && i.Amount > 0 && (i.Slot >= 13 || (i.Slot == 7 && product.Item.IsAmmunition)) &&
        (i.Record.CodeName == product.ItemCode ||
         (product.Item.IsAmmunition && i.Record.IsAmmunition && i.Record.TypeID4 == product.Item.TypeID4))).Sum(i => i.Amount);

    /// <summary>Xác nhận bot có thể tự hoàn đủ đạn đã bật trong phiên hiện tại; không đọc money/gold cá nhân ở đây.</summary>
    public static bool HasAutomaticSupply(TypeIdFilter filter)
    {
        // True only when an armed, unlocked order matches the filter and can be bought now.
        lock (Sync) return _armed && !_needsReconnect && Game.Ready && BotAuthorization.HasCapability("vip.mall") && _orders.Any(o => filter.EqualsRefItem(o.Product.Item) && CanBuy(o.Product));
    }

    /// <summary>
    /// RewritePurchaseForClient and MatchesRoute read the route back from the reply in this same
    /// field order.
    /// </summary>
    public static byte[] PurchasePayload(Product product)
    {
        // Unavailable products have no route.
        if (product == null || !product.Available) throw new System.InvalidOperationException("Unknown mall product.");
        var packet = new Packet(0x7034);
        packet.WriteByte(24);
        packet.WriteUShort(product.ShopGroup);
        packet.WriteByte(product.Group);
        packet.WriteByte(product.Tab);
        packet.WriteByte(product.Slot);
        packet.WriteString(product.PackageCode, 20127);
        packet.WriteUShort(1);
        packet.WriteULong(0);
        packet.WriteUInt(product.PackageId);
        return packet.GetBytes();
    }

    /// <summary>Manual Item Mall use/purchase takes priority over automatic supply; a later automatic packet must still pass its unique route confirmation.</summary>
    public static void ObserveManualPurchase()
    {
        // Forgetting the last receipt lets a manual purchase reply that matches an earlier
        // automatic one pass through.
        lock (Sync) { if (_armed) Stop("Đã dừng tự mua vì Bạn đang mua Item Mall thủ công."); _lastReceipt = null; }
    }

    /// <summary>
    /// The reply must begin with 1 and 24, followed by ShopGroup at bytes 2–3 and Group, Tab and
    /// Slot at bytes 4–6.
    /// </summary>
    private static bool MatchesRoute(byte[] bytes, Product product) =>
        bytes.Length >= 7 && bytes[0] == 1 && bytes[1] == 24 &&
        BitConverter.ToUInt16(bytes, 2) == product.ShopGroup &&
        bytes[4] == product.Group && bytes[5] == product.Tab && bytes[6] == product.Slot;

    /// <summary>
    /// The caller must hold Sync.
    /// </summary>
    private static void RequireReconnect(string reason)
    {
        _needsReconnect = true;
        Stop(reason + " Đã dừng mua; Bạn cần đăng nhập lại để đồng bộ túi đồ.");
        Log.Warn(_status);
    }

    /// <summary>Converts only an exactly verified package acknowledgement into a direct, empty-slot inventory grant.</summary>
    public static Packet RewritePurchaseForClient(Packet original)
    {
        var bytes = original.GetBytes();
        lock (Sync)
        {
            // With nothing pending, only a repeat of the last accepted receipt is swallowed. Every
            // other packet passes through.
            if (_pending == null)
            {
                if (_lastReceipt != null && bytes.SequenceEqual(_lastReceipt)) return null;
                return original;
            }
            // While a purchase is pending, a first byte other than 1 counts as refused or unknown
            // and locks buying.
            if (bytes.Length != 0 && bytes[0] != 1) { RequireReconnect("Giao dịch bị từ chối hoặc chưa rõ kết quả. Kiểm tra số dư và túi đồ."); return null; }
            // Replies of other kinds pass through while the purchase waits.
            if (bytes.Length < 2 || bytes[1] != 24) return original;
            try
            {
                // The reply is accepted only at exactly 15 bytes with a matching route, byte 7
                // equal to 1, and byte 8 a slot from 13 up to Capacity−1. The ushort at offset 9
                // must be 1 and the uint at offset 11 must be 0.
                if (!MatchesRoute(bytes, _pending) || bytes.Length != 15 || bytes[7] != 1 || bytes[8] < 13 || bytes[8] >= Game.Player.Inventory.Capacity ||
                    BitConverter.ToUInt16(bytes, 9) != 1 || BitConverter.ToUInt32(bytes, 11) != 0)
                    throw new System.InvalidOperationException();
                // A duplicate of an already converted reply is dropped, so the client gets no
                // second grant.
                if (_lastReceipt != null && bytes.SequenceEqual(_lastReceipt)) return null;
                // The whole bundle is placed into this slot, so the slot must be empty.
                if (Game.Player.Inventory.GetItemAt(bytes[8]) != null) throw new System.InvalidOperationException();
                // For example, a reply naming slot 20 with a BundleSize of 50 shows the client 50
                // of the item in slot 20.
                var update = new Packet(0xB034); update.WriteByte(1); update.WriteByte(RSBot.Core.Objects.Inventory.InventoryOperation.SP_PICK_ITEM);
                update.WriteByte(bytes[8]); if (Game.ClientType > ClientType.China) update.WriteInt(0); update.WriteUInt(_pending.Item.ID); update.WriteUShort(_pending.BundleSize);
                // The instance is kept so that InventoryApplied can recognise it by reference.
                _inventoryUpdate = update; _lastReceipt = bytes; return update;
            }
            catch { RequireReconnect("Phản hồi mua khác định dạng đã xác minh hoặc ô nhận đang có đồ."); return null; }
        }
    }

    internal static void InventoryApplied(Packet packet)
    {
        lock (Sync)
        {
            // Only the exact packet built by RewritePurchaseForClient completes the pending
            // purchase.
            if (_pending == null || !ReferenceEquals(packet, _inventoryUpdate)) return;
            string name = _pending.Name;
            if (_pending.ItemCode == PremiumCode) { PlayerConfig.Set(PremiumPurchaseUnconfirmed, false); PlayerConfig.Save(); }
            _pending = null; _inventoryUpdate = null;
            // In a batch of 3, the first receipt leaves _remaining at 2, followed by a
            // three-second pause.
            _remaining = System.Math.Max(0, _remaining - 1); _next = DateTime.UtcNow.AddSeconds(3);
            if (!_needsReconnect) _status = _armed ? $"Đã nhận 1 gói {name}; còn {_remaining} gói trong đợt này." : "Đã nhận giao dịch cuối: " + name + ". Tự mua đã dừng.";
            Log.Notify("Item Mall: đã nhận 1 gói " + name + ".");
            // A finished batch moves to the next order in turn: with 3 orders, index 2 wraps to 0.
            if (_remaining == 0 && _orders.Length > 0) _orderIndex = (_orderIndex + 1) % _orders.Length;
        }
    }

    public static bool HasPremiumBuff() => Game.Ready && Game.Player.State.HasActiveBuff(b => b.Record?.Basic_Code == "SKILL_MALL_PRE_APRU_4W_01" || b.Id == 5412);
    private static void SavePremiumUnconfirmed(bool value) { PlayerConfig.Set(PremiumUnconfirmed, value); PlayerConfig.Save(); }

    private static void Tick()
    {
        lock (Sync)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                // Seeing the buff clears every premium flag, whether it was set in this session or
                // persisted.
                if (Game.Ready && HasPremiumBuff() && (_premiumUsePending || PlayerConfig.Get(PremiumUnconfirmed, false) || PlayerConfig.Get(PremiumPurchaseUnconfirmed, false)))
                { PlayerConfig.Set(PremiumPurchaseUnconfirmed, false); SavePremiumUnconfirmed(false); _premiumUsePending = false; _status = "Đã xác nhận buff Thượng hạng. Không mua/dùng thêm vé x2HH."; }
                if (_premiumUsePending)
                {
                    // PremiumUnconfirmed stays saved, so the ticket is not used again until the
                    // buff is seen.
                    if (now - _premiumUseSent > System.TimeSpan.FromSeconds(15)) { _premiumUsePending = false; Stop("Chưa xác nhận buff x2HH. Đã khóa mua/dùng vé để tránh lặp; kiểm tra vé và đăng nhập lại."); }
                    return;
                }
                if (_pending != null)
                {
                    // _pending stays set after a timeout, so Tick keeps returning here until
                    // ResetSession.
                    if (!_needsReconnect && now - _sent > System.TimeSpan.FromSeconds(15)) RequireReconnect("Chưa xác nhận được giao dịch đúng hạn.");
                    return;
                }
                if (!_armed || !Game.Ready) return;
                if (!BotAuthorization.HasCapability("vip.mall")) { _status = "Tạm dừng tự mua: đang chờ máy chủ xác nhận lại quyền VIP."; return; }
            if (!Kernel.Bot.Running || Game.Player.State.LifeState == LifeState.Dead || now < _next || Game.Player.Inventory.IsSorting || Game.Player.Exchanging ||
                Game.Player.Teleportation?.IsTeleporting == true || ShoppingManager.Running || _petTransfer || PickupManager.RunningAbilityPetPickup || PickupManager.RunningPlayerPickup) return;

                Order premium = _orders.FirstOrDefault(o => o.Product.ItemCode == PremiumCode);
                // Using a ticket already held comes before buying another.
                if (premium != null && !HasPremiumBuff() && !PlayerConfig.Get(PremiumUnconfirmed, false))
                {
                    var ticket = Game.Player.Inventory.FirstOrDefault(i => i.Slot >= 13 && i.Amount > 0 && i.Record?.CodeName == PremiumCode);
                    if (ticket != null && CanBuy(premium.Product))
                    {
                        // The flag is persisted before sending, so a restart right after the send
                        // cannot lead to a second use.
                        SavePremiumUnconfirmed(true); _premiumUsePending = true; _premiumUseSent = now; _status = "Đang dùng vé x2HH; chờ buff Thượng hạng.";
                        // The Tid is written as an int for client types after Europe, and as a
                        // ushort otherwise.
                        var useTicket = new Packet(0x704C); useTicket.WriteByte(ticket.Slot); if (Game.ClientType > ClientType.Europe) useTicket.WriteInt(ticket.Record.Tid); else useTicket.WriteUShort(ticket.Record.Tid);
                        PacketManager.SendPacket(useTicket, PacketDestination.Server);
                        return;
                    }
                }

                if (_remaining == 0)
                {
                    bool foundBatch = false;
                    // The scan starts at the current order and wraps, so each order is checked
                    // once per tick.
                    for (int checkedOrders = 0; checkedOrders < _orders.Length; checkedOrders++)
                    {
                        int index = (_orderIndex + checkedOrders) % _orders.Length;
                        if (PetHasAmmunition(_orders[index].Product)) continue;
                        // Premium is skipped while the buff is active or any unconfirmed flag is
                        // set.
                        if (_orders[index].Product.ItemCode == PremiumCode && (HasPremiumBuff() || PlayerConfig.Get(PremiumUnconfirmed, false) || PlayerConfig.Get(PremiumPurchaseUnconfirmed, false))) continue;
                        // A batch starts only at a count of zero; a single potion left blocks it.
                        if (CanBuy(_orders[index].Product) && Count(_orders[index].Product) == 0)
                        { _orderIndex = index; _remaining = _orders[index].Packages; foundBatch = true; break; }
                    }
                    if (!foundBatch) return;
                }
                Product product = _orders[_orderIndex].Product;
                // The pet may have gained this ammunition since the batch began, so the rest of
                // the batch is dropped.
                if (product.Item.IsAmmunition && PetHasAmmunition(product)) { _remaining = 0; return; }
                if (!CanBuy(product)) { Stop("Vật phẩm không còn phù hợp nhân vật. Đã dừng mua."); return; }
                // Counts empty slots from 13 to Capacity−1; a capacity of 109 checks 96 slots.
                int freeSlots = System.Linq.Enumerable.Range(13, System.Math.Max(0, Game.Player.Inventory.Capacity - 13)).Count(slot => Game.Player.Inventory.GetItemAt((byte)slot) == null);
                // Each package needs its own empty slot, so the whole remaining batch must fit
                // before anything is sent.
                if (freeSlots < _remaining) { Stop("Không đủ ô túi trống cho số gói đã chọn. Đã dừng tự mua."); return; }
                var packet = new Packet(0x7034);
                packet.WriteBytes(PurchasePayload(product));
            // Persisted before sending, so an unconfirmed premium purchase still blocks a repeat
            // after a restart.
            if (product.ItemCode == PremiumCode) { PlayerConfig.Set(PremiumPurchaseUnconfirmed, true); PlayerConfig.Save(); }
                // One package per send. _sent starts the timeout that Tick checks.
                _pending = product; _inventoryUpdate = null; _lastReceipt = null; _sent = now; _status = "Đang chờ mua 1 gói " + product.Name + "…";
                Log.Notify("Item Mall: gửi mua 1 gói " + product.Name + ".");
                PacketManager.SendPacket(packet, PacketDestination.Server);
            }
            catch (System.Exception exception)
            { Log.Debug($"[ItemMall] Kiểm tra/giao dịch lỗi: {exception.GetType().Name}; purchasePending={_pending != null}; usePending={_premiumUsePending}."); if (_pending != null || _premiumUsePending) RequireReconnect("Chưa xác định kết quả giao dịch đã gửi."); else { _remaining = 0; _next = DateTime.UtcNow.AddSeconds(2); _status = "Túi đồ đang cập nhật hoặc chưa đọc được. Chưa gửi mua; sẽ kiểm tra lại."; } }
        }
    }
}
