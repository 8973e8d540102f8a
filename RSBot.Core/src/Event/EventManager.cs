/*
 * Named events. Subscribers give a delegate; FireEvent calls each with as many of the arguments as
 * it takes, and a subscriber that throws is logged without stopping the others.
 */
namespace RSBot.Core.Event;

public static class EventManager
{
    private static readonly Dictionary<string, List<Delegate>> Subscribers = new();

    public static void SubscribeEvent(string name, Delegate handler)
    {
        lock (Subscribers)
        {
            if (!Subscribers.TryGetValue(name, out var list))
                Subscribers[name] = list = new List<Delegate>();
            list.Add(handler);
        }
    }

    public static void SubscribeEvent(string name, Action handler) => SubscribeEvent(name, (Delegate)handler);

    public static void FireEvent(string name, params object[] args)
    {
        Delegate[] handlers;
        lock (Subscribers)
            handlers = Subscribers.TryGetValue(name, out var list) ? list.ToArray() : [];

        foreach (var handler in handlers)
        {
            try
            {
                var count = handler.Method.GetParameters().Length;
                handler.DynamicInvoke(args.Take(count).ToArray());
            }
            catch (Exception e)
            {
                Log.Debug($"Event {name}: {(e.InnerException ?? e).Message}");
            }
        }
    }
}
