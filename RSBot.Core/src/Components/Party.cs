/*
 * The party the character is in, as the server last told (0x3065, see PartyHandlers): its leader
 * and members by name; no leader when the character is in no party.
 */
namespace RSBot.Core.Components;

public static class Party
{
    private static readonly object Sync = new();
    private static string[] _members = [];

    public static string Leader { get; private set; }
    public static bool InParty => Leader != null;

    public static bool IsMember(string name)
    {
        lock (Sync) return _members.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    internal static void Set(string leader, string[] members)
    {
        lock (Sync)
        {
            Leader = string.IsNullOrEmpty(leader) ? null : leader;
            _members = members;
        }
    }
}
