/*
 * Routes packets. SendPacket takes the await callbacks first, then passes the packet through the
 * hooks and handlers of its destination and, for the server, over the game connection. Frames from
 * the server go through HandlePacket: hooks may replace or drop them, then handlers and callbacks
 * read what is left. RegisterAll finds every handler and hook of an assembly.
 */
using System.Reflection;

namespace RSBot.Core.Network;

public static class PacketManager
{
    private static readonly List<IPacketHandler> Handlers = new();
    private static readonly List<IPacketHook> Hooks = new();
    private static readonly List<AwaitCallback> Callbacks = new();

    /// <summary>Writes a packet towards the server; null while there is no connection.</summary>
    public static Action<Packet> ServerSink { get; set; }

    public static void RegisterAll(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract && !t.IsInterface && t.GetConstructor(Type.EmptyTypes) != null))
        {
            if (typeof(IPacketHandler).IsAssignableFrom(type) && !Handlers.Any(h => h.GetType() == type))
                lock (Handlers) Handlers.Add((IPacketHandler)Activator.CreateInstance(type));
            if (typeof(IPacketHook).IsAssignableFrom(type) && !Hooks.Any(h => h.GetType() == type))
                lock (Hooks) Hooks.Add((IPacketHook)Activator.CreateInstance(type));
        }
    }

    public static void SendPacket(Packet packet, PacketDestination destination, params AwaitCallback[] callbacks)
    {
        lock (Callbacks)
            Callbacks.AddRange(callbacks ?? []);

        packet = Route(packet, destination);
        if (packet == null || destination != PacketDestination.Server)
            return;

        var sink = ServerSink;
        if (sink == null)
            Log.Debug($"Not connected: {packet.HexCode} not sent.");
        else
            sink(packet);
    }

    /// <summary>A frame that arrived from the game server.</summary>
    public static void HandlePacket(Packet packet) => Route(packet, PacketDestination.Client);

    internal static void RemoveCallback(AwaitCallback callback)
    {
        lock (Callbacks) Callbacks.Remove(callback);
    }

    private static Packet Route(Packet packet, PacketDestination destination)
    {
        IPacketHook[] hooks;
        lock (Hooks) hooks = Hooks.Where(h => h.Opcode == packet.Opcode && h.Destination == destination).ToArray();
        foreach (var hook in hooks)
        {
            packet.Rewind();
            packet = hook.ReplacePacket(packet);
            if (packet == null)
                return null;
        }

        IPacketHandler[] handlers;
        lock (Handlers) handlers = Handlers.Where(h => h.Opcode == packet.Opcode && h.Destination == destination).ToArray();
        foreach (var handler in handlers)
        {
            try
            {
                packet.Rewind();
                handler.Invoke(packet);
            }
            catch (Exception e)
            {
                Log.Debug($"Handler {handler.GetType().Name} of {packet.HexCode}: {e.Message}");
            }
        }

        if (destination == PacketDestination.Client)
        {
            AwaitCallback[] waiting;
            lock (Callbacks) waiting = Callbacks.Where(c => c.ResponseOpcode == packet.Opcode).ToArray();
            foreach (var callback in waiting)
            {
                try
                {
                    packet.Rewind();
                    callback.Invoke(packet);
                }
                catch (Exception e)
                {
                    Log.Debug($"Await callback of {packet.HexCode}: {e.Message}");
                }
                if (callback.IsClosed)
                    RemoveCallback(callback);
            }
        }

        packet.Rewind();
        return packet;
    }
}
