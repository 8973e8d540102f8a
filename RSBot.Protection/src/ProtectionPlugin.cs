/*
 * The Protection plugin's start: the bot's start creates it after Kernel.Initialize; Start sets the
 * game's trace, its options and the chat commands going and gives the bot the Trace tab.
 */
using RSBot.Core.Components;
using RSBot.Protection.Views;

namespace RSBot.Protection;

public sealed class ProtectionPlugin
{
    public string Title => "Trace";

    /// <summary>Sets the plugin's parts going; returns the view for the bot's tab (UI thread).</summary>
    public Control Start()
    {
        GameTrace.Initialize();
        return new TraceMain { Dock = DockStyle.Fill };
    }
}
