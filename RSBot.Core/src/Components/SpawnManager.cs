/*
 * The NPCs and players in sight, kept by the spawn, despawn and movement handlers.
 */
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Components;

/// <summary>
/// Keeps the NPCs and players in sight in one dictionary keyed by unique id, locking it on every
/// access so handler threads and readers can share it; Add replaces any entry with the same id, and
/// GetEntities hands out a list copied under the lock.
/// </summary>
public static class SpawnManager
{
    private static readonly Dictionary<uint, SpawnedBionic> Entities = new();

    public static List<T> GetEntities<T>() where T : SpawnedBionic
    {
        lock (Entities) return Entities.Values.OfType<T>().ToList();
    }

    public static bool TryGetEntity<T>(uint uniqueId, out T entity) where T : SpawnedBionic
    {
        lock (Entities)
        {
            // An id that is present but holds an entity of another type also gives null and false.
            entity = Entities.TryGetValue(uniqueId, out var found) ? found as T : null;
            return entity != null;
        }
    }

    internal static void Add(SpawnedBionic entity)
    {
        lock (Entities) Entities[entity.UniqueId] = entity;
    }

    internal static void Remove(uint uniqueId)
    {
        lock (Entities) Entities.Remove(uniqueId);
    }

    internal static void Clear()
    {
        lock (Entities) Entities.Clear();
    }
}
