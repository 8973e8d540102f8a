/*
 * The link to the Training botbase's follow mode, which is not part of this program: the botbase
 * would set Start (follow the named player with the bot) and Target (whom it follows). Here both
 * stay null, so the Trace tab says that following with the bot needs the Training botbase.
 */
namespace RSBot.Core.Components;

public static class FollowLink
{
    public static Action<string> Start { get; set; }
    public static Func<string> Target { get; set; }
}
