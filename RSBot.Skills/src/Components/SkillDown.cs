using RSBot.Core;
using RSBot.Core.Client.ReferenceObjects;
using RSBot.Core.Components;
using RSBot.Core.Event;
using RSBot.Core.Network;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Skill;
using RSBot.Core.Objects.Spawn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RSBot.Skills.Components;

/// <summary>Takes learned skills down with the Curst hearts.</summary>
internal static class SkillDown
{
    /// <summary>
    /// Curst hearts, exchanged for resuscitation potions at the potion merchants.
    /// 10 hearts make 1 potion.
    /// </summary>
    public const string HeartCode = "ITEM_QSP_ALL_POTION_1_02";

    /// <summary>Resuscitation potion: 1 per skill taken down.</summary>
    public const string PotionCode = "ITEM_QSP_ALL_POTION_1_01";

    private const int HeartsPerPotion = 10;

    /// <summary>
    /// Starts ten minutes in the past, so the one-minute gap below does not hold back the first
    /// return.
    /// </summary>
    private static int _lastReturn = -600000;

    public static void Initialize()
    {
        TownNpcHooks.BeforeShop += AtTownNpc;
        EventManager.SubscribeEvent("OnInventoryUpdate", CheckBackToTown);
    }

    private static bool Enabled => PlayerConfig.Get<bool>(SkillTree.SkillDownEnabledKey, false);

    private static int Count(string code)
    {
        return Game.Player?.Inventory?.GetNormalPartItems(i => i.Record?.CodeName == code)?.Sum(i => i.Amount) ?? 0;
    }

    /// <summary>The learned skills ticked to remove. The upgrades leave first.</summary>
    private static List<SkillInfo> SkillsToRemove()
    {
        var chosen = PlayerConfig.GetArray<string>(SkillTree.RemoveSkillsKey, ',').ToHashSet();
        if (chosen.Count == 0 || Game.Player?.Skills?.KnownSkills is null)
            return new List<SkillInfo>();

        // Works on a copy of the known skills. The highest mastery requirement comes first, then
        // the highest skill level, so the top levels of a chain go before the lower ones.
        return Game.Player.Skills.KnownSkills.ToArray()
            .Where(s => s?.Record is not null && chosen.Contains(s.Record.Basic_Group))
            .OrderByDescending(s => s.Record.ReqCommon_MasteryLevel1)
            .ThenByDescending(s => s.Record.Basic_Level)
            .ToList();
    }

    /// <summary>
    /// Once enough Curst hearts are gathered and skills or masteries are left to remove,
    /// goes back to town, at most once a minute.
    /// </summary>
    private static void CheckBackToTown()
    {
        try
        {
            if (Kernel.Bot?.Running != true || !Enabled || Game.Player is null)
                return;

            // Never below one potion's worth of hearts. A setting of 5 becomes 10, and the default
            // of 100 waits for enough hearts for 10 potions.
            var threshold = Math.Max(HeartsPerPotion, PlayerConfig.Get<int>(SkillTree.SkillDownHeartsKey, SkillTree.SkillDownHeartsDefault));
            var hearts = Count(HeartCode);
            // The TickCount difference stays correct when the counter wraps, as long as the gap is
            // under about 24 days.
            if (hearts < threshold ||
                SkillsToRemove().Count == 0 && MasteriesToLower().Count == 0 ||
                Environment.TickCount - _lastReturn < 60000)
                return;

            // already in town
            var position = Game.Player.Position;
            // A dungeon region never counts as town, even when its id is in the town list.
            if (!position.Region.IsDungeon && Game.ReferenceManager.IsTownRegion(position.Region.Id))
                return;

            // The time is stamped before the scroll is used, so further inventory updates within a
            // minute send no second return, whether or not the scroll works.
            _lastReturn = Environment.TickCount;
            Log.Notify($"[Skill Down] {hearts} Curst hearts: back to town to remove the skills ticked.");
            Game.Player.UseReturnScroll();
        }
        catch (Exception e)
        {
            // Everything above is caught here, so a failing check never escapes into the inventory
            // update event.
            Log.Debug("[Skill Down] " + e.Message);
        }
    }

    /// <summary>
    /// At a potion merchant: turns the hearts in, then takes the ticked skills down
    /// while potions are left.
    /// </summary>
    private static void AtTownNpc(string npcCodeName)
    {
        // the hearts are given to the merchants selling the potions (_POTION)
        if (!npcCodeName.Contains("_POTION") || !Enabled || Game.Player is null)
            return;

        Log.Notify($"[Skill Down] At the potion merchant {npcCodeName}: {Count(HeartCode)} Curst hearts, {Count(PotionCode)} Resuscitation potions.");
        // Hearts are turned in before checking the ticked skills, so potions are gathered even
        // when nothing is left to remove.
        TurnInHearts(npcCodeName);

        if (SkillsToRemove().Count == 0 && MasteriesToLower().Count == 0)
        {
            Log.Notify("[Skill Down] No learned skill ticked to remove, no mastery to lower.");
            return;
        }

        if (Count(PotionCode) > 0)
            RemoveSkills(npcCodeName);
        else
            Log.Notify($"[Skill Down] No Resuscitation potion ({Count(HeartCode)} Curst hearts): no skill taken down.");
    }

    /// <summary>The counter is closed and the merchant deselected.</summary>
    private static void Release()
    {
        ShoppingManager.CloseShop();
        Game.SelectedEntity = null;
        Thread.Sleep(500);
    }

    /// <summary>
    /// Selects the merchant, then opens its talk: 28742, answered by 45126.
    /// </summary>
    private static bool Talk(string npcCodeName)
    {
        // Closes any open counter and clears the selection first, so the check below sees only the
        // merchant selected here.
        Release();
        ShoppingManager.SelectNPC(npcCodeName);
        var selected = Game.SelectedEntity;
        if (selected?.Record?.CodeName != npcCodeName)
        {
            Log.Warn($"[Skill Down] Could not select the potion merchant {npcCodeName}.");
            return false;
        }

        var packet = new Packet(0x7046); // 28742
        packet.WriteUInt(selected.UniqueId);
        packet.WriteByte(HeartsPerPotion);
        var callback = new AwaitCallback(null, 0xB046); // 45126
        PacketManager.SendPacket(packet, PacketDestination.Server, callback);
        callback.AwaitResponse(3000);
        Thread.Sleep(300);
        return callback.IsCompleted;
    }

    /// <summary>Picks a talk option and waits for its answer.</summary>
    private static void Choose(byte option, ushort answerOpcode)
    {
        var packet = new Packet(0x30D4); // 12500
        packet.WriteByte(option);
        var callback = new AwaitCallback(null, answerOpcode);
        PacketManager.SendPacket(packet, PacketDestination.Server, callback);
        callback.AwaitResponse(3000);
        Thread.Sleep(300);
    }

    /// <summary>Turns the available Curst hearts in for resuscitation potions.</summary>
    private static void TurnInHearts(string npcCodeName)
    {
        var hearts = Count(HeartCode);
        var potions = Count(PotionCode);
        if (!Talk(npcCodeName))
            return;

        // Both options are sent in this order. Each waits up to 3 seconds for its own answer
        // before the next one goes.
        Choose(5, 12499);
        Choose(5, 12501);
        Thread.Sleep(1000); // the potions arrive in the inventory before the next talk
        Release();
        Log.Notify($"[Skill Down] Quest talk done: hearts {hearts} → {Count(HeartCode)}, potions {potions} → {Count(PotionCode)}.");
    }

    /// <summary>
    /// Takes the ticked skills down, one potion for each skill, as long as there are
    /// potions and skills, then lowers the masteries.
    /// </summary>
    private static void RemoveSkills(string npcCodeName)
    {
        if (!Talk(npcCodeName))
            return;

        try
        {
            Choose(6, 12804);
            var refused = new HashSet<string>();

            // The 200-round cap ends the loop even if the skill list never empties.
            for (var round = 0; round < 200; round++)
            {
                // The potion is read again each round because every skill taken down uses one.
                var potion = Game.Player.Inventory.GetNormalPartItems(i => i.Record?.CodeName == PotionCode)?.FirstOrDefault();
                // The list is rebuilt each round, so a skill taken down drops out. Refused groups
                // are skipped for the rest of this visit, and so are all their levels.
                var skill = SkillsToRemove().FirstOrDefault(s => !refused.Contains(s.Record.Basic_Group));
                if (potion is null || skill is null)
                    break;
                if (!TakeDown(potion.Record.ID, skill))
                {
                    // that skill is skipped, the others go on
                    refused.Add(skill.Record.Basic_Group);
                    Log.Warn($"[Skill Down] [{skill.Record.GetRealName()} lv.{skill.Record.Basic_Level}] was not taken down (gold, or a skill that needs it?).");
                    // A refused skill costs no round of waiting. The next ticked skill is tried at
                    // once.
                    continue;
                }

                Log.Notify($"[Skill Down] [{skill.Record.GetRealName()} lv.{skill.Record.Basic_Level}] taken down.");
                Thread.Sleep(1000);
            }

            var remaining = SkillsToRemove().Count;
            if (remaining > 0)
                Log.Notify($"[Skill Down] {remaining} skill(s) still to remove, {Count(PotionCode)} potion(s) left.");

            // Masteries are lowered in the same talk with whatever potions are left.
            LowerMasteries();
        }
        finally
        {
            // The merchant is released even when a step throws.
            Release();
        }
    }

    /// <summary>
    /// Masteries which may be levelled down: every skill chain of their tree is ticked to remove,
    /// and their level is above what the remaining learned skills require.
    /// </summary>
    private static List<(MasteryInfo Mastery, byte TargetLevel)> MasteriesToLower()
    {
        var result = new List<(MasteryInfo, byte)>();
        if (!PlayerConfig.Get<bool>(SkillTree.SkillDownMasteryKey, false) || Game.Player?.Skills?.Masteries is null)
            return result;

        var removed = PlayerConfig.GetArray<string>(SkillTree.RemoveSkillsKey, ',').ToHashSet();
        foreach (var mastery in Game.Player.Skills.Masteries.ToArray())
        {
            var chains = SkillTree.GroupsOf(mastery.Id).SelectMany(g => g.Chains).ToList();
            // A mastery with no chains is never lowered. A single unticked chain keeps the whole
            // mastery.
            if (chains.Count == 0 || !chains.All(c => removed.Contains(c.Group)))
                continue;

            // the level is lowered to what the learned skills require, never below
            var learnedLevel = Game.Player.Skills.KnownSkills.ToArray().Where(s => s?.Record is not null && s.Record.ReqCommon_Mastery1 == mastery.Id)
                .Select(s => s.Record.ReqCommon_MasteryLevel1).DefaultIfEmpty((byte)0).Max();
            if (mastery.Level > learnedLevel)
                result.Add((mastery, learnedLevel));
        }

        return result;
    }

    /// <summary>
    /// Mastery levelled down level by level with a resuscitation potion:
    /// 29187 [potion id][mastery id][lowered level], answered by 45571.
    /// </summary>
    private static void LowerMasteries()
    {
        foreach (var (mastery, target) in MasteriesToLower())
        {
            // With no potion at all, every remaining mastery is left as it is.
            var potion = Game.Player.Inventory.GetNormalPartItems(i => i.Record?.CodeName == PotionCode)?.FirstOrDefault();
            if (potion is null)
            {
                Log.Notify("[Skill Down] No Resuscitation potion: the masteries are not lowered.");
                return;
            }

            var name = mastery.Record?.Name ?? mastery.Id.ToString();
            var start = mastery.Level;
            // One level per request, each one re-reading mastery.Level. Going from 50 to 35 takes
            // 15 requests. The 150-round cap bounds the loop.
            for (var round = 0; mastery.Level > target && round < 150; round++)
            {
                potion = Game.Player.Inventory.GetNormalPartItems(i => i.Record?.CodeName == PotionCode)?.FirstOrDefault();
                if (potion is null)
                {
                    Log.Notify($"[Skill Down] No Resuscitation potion left: mastery [{name}] stays at lv.{mastery.Level}.");
                    return;
                }

                var lowered = (byte)(mastery.Level - 1);
                var (accepted, error) = LowerMastery(potion.Record.ID, mastery.Id, lowered);
                if (!accepted)
                {
                    Log.Warn(error is not null ? $"[Skill Down] Mastery [{name}] lv.{mastery.Level} → {lowered} refused by the server (code 0x{error:X4})." : $"[Skill Down] Mastery [{name}] lv.{mastery.Level} → {lowered}: no answer of the server.");
                    // A refusal or no answer ends this mastery only. The next mastery is still
                    // tried.
                    break;
                }
                Thread.Sleep(1000);
            }

            if (mastery.Level < start)
                Log.Notify($"[Skill Down] Mastery [{name}] lowered from lv.{start} to lv.{mastery.Level}.");
        }
    }

    /// <summary>Lowers a mastery by one level with a resuscitation potion: true once the server accepts.</summary>
    private static (bool Accepted, ushort? Error) LowerMastery(uint potionId, uint masteryId, byte level)
    {
        var packet = new Packet(0x7223); // 29187
        packet.WriteUInt(potionId);
        packet.WriteUInt(masteryId);
        packet.WriteByte(level);
        // The same packet is resent up to 4 times, waiting at most 4 × (1500 + 500) ms in all.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            ushort? error = null;
            var answered = false;
            var callback = new AwaitCallback(response =>
            {
                answered = true;
                // A first byte of 1 means accepted. Any other value is followed by a 2-byte error
                // code.
                if (response.ReadByte() == 1)
                    return AwaitCallbackResult.Success;
                error = response.ReadUShort();
                return AwaitCallbackResult.Fail;
            }, 0xB203); // 45571
            PacketManager.SendPacket(packet, PacketDestination.Server, callback);
            callback.AwaitResponse(1500);
            if (callback.IsCompleted)
                return (true, null);
            // A refusal is final, so only silence is retried.
            if (answered)
                return (false, error); // the server answered no
            Thread.Sleep(500); // no answer: try again
        }

        return (false, null); // never any answer
    }

    /// <summary>Takes one skill down with a resuscitation potion: true once the server accepts.</summary>
    private static bool TakeDown(uint potionId, SkillInfo skill)
    {
        Game.Player.Skills.PendingWithdrawSkill = skill.Id;

        var packet = new Packet(0x7222); // 29186
        packet.WriteUInt(potionId); // the resuscitation potion, not the skill book
        packet.WriteUInt(skill.Id);
        packet.WriteByte(0);

        for (var attempt = 0; attempt < 4; attempt++)
        {
            var answered = false;
            var callback = new AwaitCallback(response =>
            {
                answered = true;
                if (response.ReadByte() != 1)
                    return AwaitCallbackResult.Fail; // refused
                return AwaitCallbackResult.Success;
            }, 0xB202); // 45570

            PacketManager.SendPacket(packet, PacketDestination.Server, callback);
            callback.AwaitResponse(1500);
            if (callback.IsCompleted)
                return true;
            // Only silence leads to another attempt. Any answer that was not an acceptance is a
            // refusal.
            switch (answered)
            {
                // no answer: try again
                case false:
                    Thread.Sleep(500);
                    break;
                default:
                    return false;
            }
        }

        return false;
    }
}
