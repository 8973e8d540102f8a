/*
 * The item-mall auto-buy behind the licence (no capability anywhere): products from the media, a
 * manual purchase through the hooks and the game server stand-in, the purchase-reply checks with
 * nothing pending, the inventory path to InventoryApplied and the pet-transfer lock.
 */
using RSBot.Core.Client;
using RSBot.Core.Components;
using RSBot.Core.Network;
using Xunit;

namespace RSBot.Core.Tests;

public class MallTests
{
    /// <summary>
    /// Hp2 is the product the purchase test buys. Unsold is the one product that LoadRules expects
    /// to stay unavailable with the normal media.
    /// </summary>
    private const string Hp2 = "ITEM_MALL_HP_SUPERSET_2_BAG", Unsold = "ITEM_MALL_MP_SUPERSET_4_BAG";
    /// <summary>
    /// NoRoute is compared verbatim with Product.Error, so any change to that message's wording
    /// fails LoadRules.
    /// </summary>
    private const string NoRoute = "Không xác định được một gói F10 hợp lệ cho vật phẩm này.";

    /// <summary>
    /// Product uses Single, so it throws when a code is missing from Products or listed more than
    /// once.
    /// </summary>
    private static VipRepairMall.Product Product(string code) => VipRepairMall.Products.Single(p => p.ItemCode == code);

    /// <summary>
    /// Unusable returns codes in the order of Products, and the tests compare whole arrays, so that
    /// order matters as much as the contents.
    /// </summary>
    private static string[] Unusable() => VipRepairMall.Products.Where(p => !p.Available).Select(p => p.ItemCode).ToArray();

    [Fact]
    public void ManualPurchasePassesTheHooksAndFillsAFreeSlot()
    {
        GameFixture.InGame();
        var character = GameFixture.Server.World.Characters[0];
        var gold = character.Gold;
        // PurchasePayload builds the request body. Its bytes 1 to 5 come back in the reply below,
        // which is how the reply is tied to this product.
        var payload = VipRepairMall.PurchasePayload(Product(Hp2));
        byte[] reply = null;
        // The callback waits only for opcode 0xB034 and copies its bytes. Returning Success is
        // what marks it completed.
        var answer = new AwaitCallback(p => { reply = p.GetBytes(); return AwaitCallbackResult.Success; }, 0xB034);
        var request = new Packet(0x7034);
        request.WriteBytes(payload);
        // The callback travels with the request and AwaitResponse blocks on it. IsCompleted is
        // asserted next, so a wait that ends without a reply fails the test rather than leaving
        // reply null.
        PacketManager.SendPacket(request, PacketDestination.Server, answer);
        answer.AwaitResponse();

        // The stand-in's reply reaches the bot as it was sent: 1, 24, the route, 1, the bag slot, 1, 0.
        Assert.True(answer.IsCompleted);
        Assert.Equal(15, reply.Length);
        // The reply has 15 bytes: 1 and 24, the five route bytes payload[1..6], then 1, which
        // makes 8 bytes. Byte 8 is the bag slot, and the remaining 6 bytes are 1 followed by five
        // zeros: 8 + 1 + 6 = 15.
        Assert.Equal([1, 24, .. payload[1..6], 1], reply[..8]);
        Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0 }, reply[9..]);
        // The server-side character is read under the World lock so that its inventory and gold
        // are seen together and not mid-update.
        lock (GameFixture.Server.World)
        {
            // The slot named in reply byte 8 must hold exactly one entry: Hp2 with 50 pieces, its
            // BundleSize. Gold drops by 1000.
            Assert.Equal((Hp2, (ushort)50), character.Inventory.Where(i => i.Slot == reply[8]).Select(i => (i.Code, i.Amount)).Single());
            Assert.Equal(gold - 1000, character.Gold);
        }
        // A manual purchase leaves nothing held, so Busy is false afterwards.
        Assert.False(VipRepairMall.Busy);
    }

    [Fact]
    public void LoadRules()
    {
        GameFixture.InGame();
        // LoadProducts reads from Game.MediaPk2 each time, so swapping that archive below changes
        // what it reads.
        VipRepairMall.LoadProducts();
        // The stand-in media sells every package once, except one that no good sells.
        Assert.Equal([Unsold], Unusable());
        Assert.Equal(NoRoute, Product(Unsold).Error);
        // An unavailable product is refused when the request is built, not when it is sent.
        Assert.Throws<InvalidOperationException>(() => VipRepairMall.PurchasePayload(Product(Unsold)));
        Assert.Equal(("HP Recovery Bag (Medium)", (ushort)50), (Product(Hp2).Name, Product(Hp2).BundleSize));
        Assert.Equal("Tên (Cung – Trung Hoa)", Product("ITEM_MALL_QUIVER").Name);

        // Bad package rows: id 0, a second row of one package, a row out of service.
        var media = Game.MediaPk2;
        // A GUID-named temp folder keeps runs apart. It is deleted in the finally block.
        var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var textdata = Path.Combine(copy, "server_dep", "silkroad", "textdata");
        Directory.CreateDirectory(textdata);
        // Three rows are edited: the row with 8301 gets 0 in its third field, the row with 8304
        // gets 0 in its first field, and a row with 8399 is appended for the high-speed return
        // scroll package. Three more products then drop out, listed in Products order.
        var rows = File.ReadAllText(Path.Combine(media.Root, "server_dep", "silkroad", "textdata", "RefPackageItem.txt"))
            .Replace("1\t0\t8301\t", "1\t0\t0\t").Replace("1\t0\t8304\t", "0\t0\t8304\t");
        File.WriteAllText(Path.Combine(textdata, "RefPackageItem.txt"), rows + "1\t0\t8399\tPACKAGE_ITEM_MALL_RETURN_SCROLL_HIGH_SPEED\tx\n");
        try
        {
            Game.MediaPk2 = new MediaArchive(copy);
            VipRepairMall.LoadProducts();
            Assert.Equal(["ITEM_MALL_REPAIR_HAMMER", "ITEM_MALL_RETURN_SCROLL_HIGH_SPEED", "ITEM_MALL_RESURRECTION_60P_SCROLL", Unsold], Unusable());
            // Without the package file no product is read.
            File.Delete(Path.Combine(textdata, "RefPackageItem.txt"));
            // With RefPackageItem.txt deleted, every product carries the same error text, not just
            // some of them.
            VipRepairMall.LoadProducts();
            Assert.All(VipRepairMall.Products, p => Assert.Equal("Chưa đọc được dữ liệu F10.", p.Error));
        }
        finally
        {
            // The real media is restored and reloaded before the folder is deleted, so later tests
            // see the normal product list, as the last assert checks.
            Game.MediaPk2 = media;
            VipRepairMall.LoadProducts();
            Directory.Delete(copy, true);
        }
        Assert.Equal([Unsold], Unusable());
    }

    [Fact]
    public void ArmAndRestoreStayBehindTheLicence()
    {
        GameFixture.InGame();
        Assert.False(BotAuthorization.HasCapability("vip.mall"));
        // A saved selection that RestoreSelections would otherwise apply. It is reset to false
        // below because PlayerConfig outlives this test.
        PlayerConfig.Set("RSBot.Items.VipMall." + Hp2 + ".Selected", true);
        VipRepairMall.RestoreSelections();
        Assert.False(VipRepairMall.Armed);
        // Arm returns false and Armed stays false, so the capability check sits in Arm itself as
        // well as in RestoreSelections.
        Assert.False(VipRepairMall.Arm(new Dictionary<string, int> { [Hp2] = 1 }));
        Assert.False(VipRepairMall.Armed);
        PlayerConfig.Set("RSBot.Items.VipMall." + Hp2 + ".Selected", false);

        // Level and race rules of the character (level 40, Chinese).
        Assert.True(VipRepairMall.CanBuy(Product("ITEM_MALL_QUIVER")));
        Assert.False(VipRepairMall.CanBuy(Product("ITEM_MALL_BOLT")));
        Assert.False(VipRepairMall.CanBuy(Product("ITEM_MALL_HP_SUPERSET_4_BAG")));
    }

    [Fact]
    public void RepliesPassUnchangedWithNothingPending()
    {
        GameFixture.InGame();
        // The replies range from a full 15-byte reply down to an empty one. Each must come back as
        // the very same Packet instance, not a copy.
        byte[][] replies = [[1, 24, 0x84, 3, 0, 0, 0, 1, 30, 1, 0, 0, 0, 0, 0], [2, 2, 0], [1, 24], [1, 6, 30], []];
        foreach (var bytes in replies)
        {
            // No receipt exists, so even a repeat of the same reply passes.
            for (var repeat = 0; repeat < 2; repeat++)
            {
                var reply = new Packet(0xB034, bytes);
                Assert.Same(reply, VipRepairMall.RewritePurchaseForClient(reply));
            }
        }
        // With nothing pending, observing a manual purchase arms nothing and holds nothing.
        VipRepairMall.ObserveManualPurchase();
        Assert.False(VipRepairMall.Armed);
        Assert.False(VipRepairMall.Busy);
    }

    [Fact]
    public void InventoryUpdateReachesTheBagAndCompletesNothing()
    {
        GameFixture.InGame();
        // Status is captured first so the end of the test can show that the update left it
        // untouched.
        var status = VipRepairMall.Status;
        var notes = new List<string>();
        Action<string, string> listen = (_, message) => notes.Add(message);
        // The log listener is removed in finally so that it cannot collect messages in later
        // tests.
        Log.Written += listen;
        try
        {
            // SP_PICK_ITEM from the server: slot, int 0 (Vietnam), item id, amount; also ammunition in slot 7.
            foreach (var (slot, code, amount) in new[] { ((byte)40, "ITEM_MALL_QUIVER", (ushort)100), ((byte)7, "ITEM_MALL_QUIVER", (ushort)20) })
            {
                var update = new Packet(0xB034);
                // The layout is byte 1, byte 6, the slot, an int 0, the uint item id from the
                // reference data, and a ushort amount.
                update.WriteByte(1); update.WriteByte(6); update.WriteByte(slot); update.WriteInt(0);
                update.WriteUInt(Game.ReferenceManager.GetRefItem(code).ID); update.WriteUShort(amount);
                // HandlePacket processes the packet as if it came from the server.
                PacketManager.HandlePacket(update);
            }
        }
        finally { Log.Written -= listen; }
        Assert.Equal("ITEM_MALL_QUIVER", Game.Player.Inventory.GetItemAt(40).Record.CodeName);
        // Count takes in every stack, including the ammunition slot: 100 in slot 40 plus 20 in
        // slot 7 gives 120.
        Assert.Equal(120, VipRepairMall.Count(Product("ITEM_MALL_QUIVER")));
        Assert.Equal(0, VipRepairMall.Count(Product("ITEM_MALL_BOLT")));
        // The update completes no purchase: Status is unchanged and no "Item Mall" line is logged.
        Assert.Equal(status, VipRepairMall.Status);
        Assert.DoesNotContain(notes, n => n.StartsWith("Item Mall"));
    }

    [Fact]
    public void PetTransferSharesTheLock()
    {
        GameFixture.InGame();
        // A second BeginPetTransfer fails while one is pending, and TryReserveInventoryAction is
        // refused by the same lock.
        Assert.True(VipRepairMall.BeginPetTransfer());
        Assert.False(VipRepairMall.BeginPetTransfer());
        Assert.False(VipRepairMall.TryReserveInventoryAction(0));
        // A confirmed end releases the lock, after which a reservation succeeds.
        VipRepairMall.EndPetTransfer(true);
        Assert.False(VipRepairMall.PetTransferPending);
        Assert.True(VipRepairMall.TryReserveInventoryAction(500));

        // An unconfirmed transfer leaves the bag uncertain: buying is locked until a new session.
        Assert.True(VipRepairMall.BeginPetTransfer());
        // The status text is matched in the original language: its prefix, and a phrase that
        // appears within it.
        VipRepairMall.EndPetTransfer(false);
        Assert.StartsWith("Chưa xác nhận chuyển đồ từ pet.", VipRepairMall.Status);
        Assert.Contains("đăng nhập lại", VipRepairMall.Status);
        // The transfer lock itself is free again after an unconfirmed end. Closing with true
        // leaves it free for the tests that follow.
        Assert.True(VipRepairMall.BeginPetTransfer());
        VipRepairMall.EndPetTransfer(true);
    }
}
