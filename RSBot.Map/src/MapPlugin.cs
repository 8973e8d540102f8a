/*
 * The Map plugin's start: its view lists the NPCs in sight, nearest first, and opens the NPC window
 * (NpcWindow) of the one picked — Talk, or a double click — when it has a shop or a storage.
 */
using System;
using System.Linq;
using RSBot.Core.Components;
using RSBot.Core.Objects.Spawn;
using RSBot.Map.Views;
using Button = SDUI.Controls.Button;
using ListView = SDUI.Controls.ListView;

namespace RSBot.Map;

public sealed class MapPlugin
{
    public string Title => "Map";

    /// <summary>Sets the plugin's parts going; returns the view for the bot's tab.</summary>
    public Control Start()
    {
        var view = new Panel { Dock = DockStyle.Fill };
        var list = new ListView { Dock = DockStyle.Fill, FullRowSelect = true, MultiSelect = false, HideSelection = false, View = View.Details };
        list.Columns.Add("NPC", 260);
        list.Columns.Add("Distance", 90);
        var talk = new Button { Dock = DockStyle.Bottom, Height = 34, Text = "Talk", Enabled = false };
        var refresh = new System.Windows.Forms.Timer { Interval = 1000 };

        SpawnedNpcNpc Picked() => list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag as SpawnedNpcNpc;
        void Talk()
        {
            if (Picked() is { } npc && NpcWindow.CanTalk(npc))
                NpcWindow.Show(view, npc);
        }

        refresh.Tick += (_, _) =>
        {
            var picked = Picked()?.UniqueId;
            var npcs = SpawnManager.GetEntities<SpawnedNpcNpc>().Where(n => n.Record != null)
                .OrderBy(n => n.Movement.Source.DistanceToPlayer()).ToList();
            // Rebuilt only when an NPC or a distance in metres changed, so a click is not lost.
            var signature = string.Join("|", npcs.Select(n => $"{n.UniqueId}:{n.Movement.Source.DistanceToPlayer():0}"));
            if (Equals(list.Tag, signature))
                return;
            list.Tag = signature;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var npc in npcs)
            {
                var distance = npc.Movement.Source.DistanceToPlayer();
                var row = new ListViewItem(npc.Record.GetRealName()) { Tag = npc };
                row.SubItems.Add(distance == double.MaxValue ? "" : $"{distance:0} m");
                list.Items.Add(row).Selected = npc.UniqueId == picked;
            }
            list.EndUpdate();
        };
        list.SelectedIndexChanged += (_, _) => talk.Enabled = Picked() is { } npc && NpcWindow.CanTalk(npc);
        list.DoubleClick += (_, _) => Talk();
        talk.Click += (_, _) => Talk();
        view.Disposed += (_, _) => refresh.Dispose();

        view.Controls.Add(list);
        view.Controls.Add(talk);
        refresh.Start();
        return view;
    }
}
