/*
 * Builds and caches, per mastery the player has, the skill window's groups of skill chains from
 * the reference skill data, and auto-learns the next skills of the chains named in the player's
 * settings. GroupsOf fills the shared cache lazily through BuildAll under one lock, and
 * LearnChosen reads it to pick the cheapest affordable next skill. LearnChosen sends a learn
 * request and waits for its answer, and it stops at the first skill that is not learned. Refused
 * or unanswered skills are timestamped so that later runs skip them for a while. A one-shot timer
 * calls LearnChosen again when the game is not ready or the server did not answer, and a flag
 * keeps two runs from overlapping.
 */
using RSBot.Core;
using RSBot.Core.Client.ReferenceObjects;
using RSBot.Core.Network;
using RSBot.Core.Objects.Skill;

namespace RSBot.Skills.Components;

/// <summary>
/// The learnable skill tree of the client's skill window: its groups of chained skills, as
/// every mastery's tab lists them, and the auto-learn of the chains the player picked, one
/// skill at a time, in the same chain and level order the client shows them.
/// </summary>
internal static class SkillTree
{
    public const string LearnSkillsKey = "RSBot.Skills.LearnSkills";
    public const string LearnSkillsEnabledKey = "RSBot.Skills.checkLearnSkills";
    public const string RemoveSkillsKey = "RSBot.Skills.RemoveSkills";
    public const string SkillDownEnabledKey = "RSBot.Skills.checkSkillDown";
    public const string SkillDownMasteryKey = "RSBot.Skills.checkSkillDownMastery";
    public const string SkillDownHeartsKey = "RSBot.Skills.numSkillDownHearts";
    public const int SkillDownHeartsDefault = 100;

    private static readonly object _lock = new();
    /// <summary>
    /// Keyed by mastery ID; filled by BuildAll and never cleared here, so a mastery's groups are
    /// built once.
    /// </summary>
    private static readonly Dictionary<uint, List<SkillTreeGroup>> _groups = new();
    /// <summary>
    /// Skill ID to the Environment.TickCount it was marked at; RecentlyRefused measures the elapsed
    /// time against RefusedWaitMs.
    /// </summary>
    private static readonly Dictionary<uint, int> _refused = new();
    /// <summary>
    /// 1 while a LearnChosen run is active, 0 otherwise.
    /// </summary>
    private static int _learning;
    private const int RefusedWaitMs = 600000;
    /// <summary>
    /// The last cause text logged by LogWhyNothing, kept so the same text is not logged twice.
    /// </summary>
    private static string? _lastWhy;
    private static System.Threading.Timer? _retry;

    /// <summary>The groups a mastery's tab of the skill window lists, in the order they are shown.</summary>
    public static List<SkillTreeGroup> GroupsOf(uint masteryId)
    {
        lock (_lock)
        {
            if (_groups.TryGetValue(masteryId, out var chains)) return chains;

            // BuildAll builds every mastery not yet cached, not only this one; an ID that is still
            // missing returns a new empty list that is not cached.
            BuildAll();
            return _groups.TryGetValue(masteryId, out chains) ? chains : [];
        }
    }

    private static void BuildAll()
    {
        var masteries = Game.Player?.Skills?.Masteries?.Select(m => m.Id).ToHashSet() ?? [];
        // Masteries already in the cache are left as they are.
        foreach (var known in _groups.Keys) masteries.Remove(known);
        if (masteries.Count == 0) return;

        var skills = Game.ReferenceManager.SkillData.Values
            .Where(s => masteries.Contains((uint)s.ReqCommon_Mastery1) && !string.IsNullOrEmpty(s.Basic_Group) && s.Basic_Group != "xxx")
            .ToList();

        foreach (var masteryId in masteries)
        {
            var ofMastery = skills.Where(s => s.ReqCommon_Mastery1 == masteryId).ToList();
            var headed = new List<(SkillChain Chain, int Tab)>();

            foreach (var row in ofMastery.GroupBy(s => s.Basic_Group))
            {
                // The head is the lowest-level skill with a column other than 255; a group without
                // one gets no chain.
                var head = row.Where(s => s.UI_SkillColumn != 255).OrderBy(s => s.Basic_Level).FirstOrDefault();
                if (head is null) continue;

                var chain = new SkillChain { Group = row.Key, Row = head.UI_SkillRow };
                // One skill per level in ascending order, preferring one with a real column and
                // then the lowest ID when a level has several.
                foreach (var level in row.GroupBy(s => s.Basic_Level).OrderBy(g => g.Key))
                    chain.Levels.Add(level.OrderBy(s => s.UI_SkillColumn == 255 ? 1 : 0).ThenBy(s => s.ID).First());

                // The key packs tab, page and column: tab 1, page 2, column 3 gives 0x010203, so
                // sorting by it orders by tab, then page, then column.
                headed.Add((chain, (head.UI_SkillTab << 16) | (head.UI_SkillPage << 8) | head.UI_SkillColumn));
            }

            _groups[masteryId] = headed.GroupBy(c => c.Tab).OrderBy(g => g.Key).Select(g =>
            {
                // Within a group, chains are ordered by the head's row, with ties broken by the
                // first skill's required mastery level.
                var chains = g.Select(c => c.Chain).OrderBy(c => c.Row).ThenBy(c => c.First.ReqCommon_MasteryLevel1).ToList();
                return new SkillTreeGroup { Order = g.Key, Chains = chains, Name = GroupName(chains) };
            }).ToList();
        }
    }

    /// <summary>The English name the same visual group has in the vanilla skill UI.</summary>
    private static string GroupName(List<SkillChain> chains)
    {
        // Parts 1 and 2 of the code form the lookup prefix and part 3 the suffix; with fewer than
        // four parts, only the fallback name is used.
        var code = (chains[0].First.Basic_Code ?? string.Empty).Split('_');
        if (code.Length >= 4)
        {
            var prefix = $"{code[1]}_{code[2]}_GROUP_";
            var suffix = code[3];
            var basic = suffix.Length > 1 && (suffix.EndsWith('A') || suffix.EndsWith('P')) ? suffix[..^1] : suffix;

            // Example: suffix SHIELDP gives basic SHIELD and the keys SHIELDP, SHIELD, SHIELD_LORD
            // and ONEHAND_LORD, tried in that order.
            List<string> keys = [suffix, basic];
            if (suffix.EndsWith('P'))
            {
                keys.Add(basic + "_LORD");
                if (basic == "SHIELD") keys.Add("ONEHAND_LORD"); // translated only under this suffix
            }

            foreach (var key in keys)
            {
                var translated = Game.ReferenceManager.GetTranslation(prefix + key);
                // A blank value, the key itself or "0" counts as no translation.
                if (!string.IsNullOrWhiteSpace(translated) && translated != prefix + key && translated != "0")
                    return translated;
            }
        }

        // chains is never empty here, because every group comes from GroupBy.
        return chains[0].First.GetRealName();
    }

    /// <summary>Whether both masteries the skill requires have reached their levels, like the client refuses to learn it meanwhile.</summary>
    public static bool MasteryAllows(RefSkill skill)
    {
        var masteries = Game.Player?.Skills?.Masteries;
        // A mastery ID of 0 means no requirement; Has only runs after the null check, because &&
        // short-circuits.
        bool Has(int masteryId, byte level) => masteryId == 0 || masteries.Any(m => m.Id == masteryId && m.Level >= level);

        return masteries is not null
               && Has(skill.ReqCommon_Mastery1, skill.ReqCommon_MasteryLevel1)
               && Has(skill.ReqCommon_Mastery2, skill.ReqCommon_MasteryLevel2);
    }

    /// <summary>
    /// Learns, one at a time and while the skill points are there, the next skills of the chains
    /// the player picked, the cheapest first, skipping those the server refused a little while ago.
    /// </summary>
    public static void LearnChosen()
    {
        // Returns at once if another run, from the timer or any caller, holds the flag; the
        // finally block releases it.
        if (Interlocked.Exchange(ref _learning, 1) == 1) return;
        try
        {
            if (Game.Player?.Skills?.Masteries is null || !PlayerConfig.Get(LearnSkillsEnabledKey, false)) return;

            if (!Game.Ready)
            {
                ScheduleRetry();
                return;
            }

            // Learning only happens while the bot runs, unless the bot-stopped option is set.
            if (Kernel.Bot?.Running is not true && !PlayerConfig.Get("RSBot.Skills.checkLearnMasteryBotStopped", false)) return;

            var chosen = PlayerConfig.GetArray<string>(LearnSkillsKey, ',').ToHashSet();
            if (chosen.Count == 0) return;

            // At most 50 skills are learned per call.
            for (var i = 0; i < 50; i++)
            {
                // Recomputed each pass from the current player state; OrderBy is stable, so equal
                // costs keep mastery, group and chain order.
                var next = Game.Player.Skills.Masteries
                    .SelectMany(m => GroupsOf(m.Id))
                    .SelectMany(g => g.Chains)
                    .Where(c => chosen.Contains(c.Group))
                    .Select(c => c.Next)
                    .Where(s => s is not null && MasteryAllows(s) && s.ReqLearn_SP <= Game.Player.SkillPoints && !RecentlyRefused(s.ID))
                    .OrderBy(s => s.ReqLearn_SP)
                    .FirstOrDefault();
                if (next is null)
                {
                    // The cause is logged only when this call learned nothing.
                    if (i == 0) LogWhyNothing(chosen);
                    return;
                }

                var result = Learn(next);
                // a skill can be granted and reported learned without the answer packet
                for (var retries = 0; result == LearnResult.NoAnswer && retries < 8; retries++)
                {
                    Thread.Sleep(100);
                    if (Game.Player.Skills.KnownSkills.Any(k => k.Id == next.ID))
                    {
                        result = LearnResult.Learned;
                        break;
                    }

                    result = Learn(next);
                }

                if (result != LearnResult.Learned)
                {
                    // For NoAnswer, the stored time is TickCount minus 570000, so RecentlyRefused
                    // already sees 570000 ms elapsed and lets the skill through after another
                    // 30000 ms.
                    lock (_refused) _refused[next.ID] = result == LearnResult.Refused
                        // a refused skill is retried in ten minutes, one without an answer in thirty seconds
                        ? Environment.TickCount
                        : Environment.TickCount - RefusedWaitMs + 30000;

                    Log.Debug(result == LearnResult.Refused
                        ? $"[Skills] Learning [{next.GetRealName()} lv.{next.Basic_Level}] was refused; tried again in 10 minutes."
                        : $"[Skills] Learning [{next.GetRealName()} lv.{next.Basic_Level}] was not answered; tried again in 30 seconds.");

                    // Only NoAnswer arms the timer; after a refusal, the ten-minute retry waits
                    // for some later call.
                    if (result == LearnResult.NoAnswer) ScheduleRetry();
                    return;
                }

                Log.Notify($"Auto. learned skill [{next.GetRealName()} lv.{next.Basic_Level}]");
                // Waits one second between successful learns.
                Thread.Sleep(1000);
            }
        }
        catch (Exception e)
        {
            // Errors are only logged; the finally block still clears the flag.
            Log.Debug("[Skills] Learning the chosen skills: " + e.Message);
        }
        finally
        {
            Volatile.Write(ref _learning, 0);
        }
    }

    /// <summary>The chosen chains' skills that are never learned, why not, so a wait that never ends shows its cause.</summary>
    private static void LogWhyNothing(HashSet<string> chosen)
    {
        var why = Game.Player.Skills.Masteries.SelectMany(m => GroupsOf(m.Id)).SelectMany(g => g.Chains)
            .Where(c => chosen.Contains(c.Group))
            .Select(c =>
            {
                var next = c.Next;
                var name = c.First.GetRealName();
                if (next is null) return name + ": last level learned";
                if (!MasteryAllows(next)) return $"{name} lv.{next.Basic_Level}: mastery lv.{next.ReqCommon_MasteryLevel1} needed";
                if (next.ReqLearn_SP > Game.Player.SkillPoints)
                    return $"{name} lv.{next.Basic_Level}: {next.ReqLearn_SP} SP needed, {Game.Player.SkillPoints} SP";
                // Reached only by elimination: the skill exists, its mastery allows it and it is
                // affordable, so only the refusal check can have excluded it.
                return $"{name} lv.{next.Basic_Level}: refused by the server a little while ago";
            });

        var whyText = string.Join("; ", why);
        if (whyText == _lastWhy) return; // the same cause is logged only once
        _lastWhy = whyText;
        // An empty text means none of the chosen groups matched a chain of the player's masteries.
        Log.Debug("[Skills] No chosen skill to learn now: " + (whyText.Length == 0 ? "none of them found" : whyText));
    }

    private static bool RecentlyRefused(uint skillId)
    {
        lock (_refused)
            return _refused.TryGetValue(skillId, out var refusedAt) && Environment.TickCount - refusedAt < RefusedWaitMs;
    }

    private static void ScheduleRetry()
    {
        // Created once without a due time; it fires only after Change arms it.
        _retry ??= new System.Threading.Timer(_ => LearnChosen());
        // Each call re-arms a single firing 35 seconds out, which replaces any firing still
        // pending.
        _retry.Change(35000, Timeout.Infinite);
    }

    private static LearnResult Learn(RefSkill skill)
    {
        var answered = false;
        // Learn request carrying the skill ID; its answer is awaited on 0xB0A1.
        var packet = new Packet(0x70A1);
        packet.WriteUInt(skill.ID);

        var learnSkillSuccess = new AwaitCallback(response =>
        {
            answered = true;
            // Success needs a first byte of 1 and the same skill ID echoed back.
            if (response.ReadByte() != 1) return AwaitCallbackResult.Fail;
            return response.ReadUInt() != skill.ID ? AwaitCallbackResult.ConditionFailed : AwaitCallbackResult.Success;
        }, 0xB0A1);
        PacketManager.SendPacket(packet, PacketDestination.Server, [learnSkillSuccess]);
        // Waits up to 350 ms for the answer.
        learnSkillSuccess.AwaitResponse(350);

        // An answer that did not complete the callback counts as Refused; no answer at all counts
        // as NoAnswer.
        if (!learnSkillSuccess.IsCompleted) return answered ? LearnResult.Refused : LearnResult.NoAnswer;

        return LearnResult.Learned;
    }

    private enum LearnResult
    {
        Learned,
        Refused,
        NoAnswer
    }
}
