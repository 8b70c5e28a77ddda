// Stand-in for Unity.Entities: worlds with their managed systems, entities whose unmanaged component
// data lives in native memory (so GetComponentDataRawRO hands out a real pointer), component types
// with a type index, and queries over the entities that carry a set of components.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Entities;

public struct Entity : IEquatable<Entity>
{
    public int Index;
    public int Version;

    public static Entity Null => default;

    public static bool operator ==(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
    public static bool operator !=(Entity a, Entity b) => !(a == b);
    public bool Equals(Entity other) => this == other;
    public override bool Equals(object obj) => obj is Entity e && this == e;
    public override int GetHashCode() => Index * 397 ^ Version;
    public override string ToString() => $"Entity({Index}:{Version})";
}

public struct ComponentType
{
    public enum AccessMode { ReadWrite, ReadOnly, Exclude }

    private static readonly Dictionary<Type, int> s_indices = new();

    public int TypeIndex;
    public AccessMode AccessModeType;

    public ComponentType(Il2CppSystem.Type type, AccessMode accessModeType = AccessMode.ReadWrite)
    {
        TypeIndex = IndexOf(type.Managed);
        AccessModeType = accessModeType;
    }

    // One index per component type, 0 being no type.
    internal static int IndexOf(Type type)
    {
        lock (s_indices)
        {
            if (!s_indices.TryGetValue(type, out var index)) s_indices[type] = index = s_indices.Count + 1;
            return index;
        }
    }
}

[Flags]
public enum EntityQueryOptions
{
    Default = 0,
    IncludePrefab = 1,
    IncludeDisabledEntities = 2,
    FilterWriteGroup = 4,
    IgnoreComponentEnabledState = 8,
    IncludeSystems = 16,
}

public class EntityQueryDesc
{
    public ComponentType[] All = Array.Empty<ComponentType>();
    public EntityQueryOptions Options;
}

// The entities that carry every component of one of the descriptions (no prefab or disabled entities
// exist here, so the options change nothing).
public sealed class EntityQuery
{
    private readonly EntityManager _manager;
    private readonly EntityQueryDesc[] _descs;

    internal EntityQuery(EntityManager manager, EntityQueryDesc[] descs) => (_manager, _descs) = (manager, descs);

    private List<Entity> Matches()
    {
        var found = new List<Entity>();
        foreach (var entity in _manager.Live())
        {
            foreach (var desc in _descs)
                if (Array.TrueForAll(desc.All, t => _manager.HasComponent(entity, t))) { found.Add(entity); break; }
        }
        return found;
    }

    public int CalculateEntityCount() => Matches().Count;

    public Entity GetSingletonEntity()
    {
        var found = Matches();
        if (found.Count != 1)
            throw new InvalidOperationException($"GetSingletonEntity() requires exactly one entity to match the query, but there are {found.Count}.");
        return found[0];
    }
}

public sealed class EntityManager
{
    private sealed class Slot
    {
        public int Version;
        public readonly Dictionary<int, IntPtr> Data = new();
    }

    private readonly World _world;
    private readonly List<Slot> _slots = new() { null };   // index 0 is Entity.Null

    internal EntityManager(World world) => _world = world;

    private void CheckAlive()
    {
        if (!_world.IsCreated) throw new ObjectDisposedException($"World {_world.Name}", "The world has been disposed.");
    }

    private Slot SlotOf(Entity entity)
    {
        CheckAlive();
        var slot = entity.Index > 0 && entity.Index < _slots.Count ? _slots[entity.Index] : null;
        return slot != null && slot.Version == entity.Version ? slot : null;
    }

    private IntPtr DataOf(Entity entity, int typeIndex) =>
        (SlotOf(entity) ?? throw new ArgumentException($"{entity} does not exist."))
            .Data.TryGetValue(typeIndex, out var data) ? data
            : throw new ArgumentException($"{entity} has no component with type index {typeIndex}.");

    internal IEnumerable<Entity> Live()
    {
        CheckAlive();
        for (int i = 1; i < _slots.Count; i++)
            if (_slots[i] != null) yield return new Entity { Index = i, Version = _slots[i].Version };
    }

    /// <summary>
    /// No entity is destroyed one at a time in this stub, so every index is new and every version
    /// stays 1; Unity reuses a destroyed entity's index with a higher version.
    /// </summary>
    public Entity CreateEntity()
    {
        CheckAlive();
        _slots.Add(new Slot { Version = 1 });
        return new Entity { Index = _slots.Count - 1, Version = 1 };
    }

    public bool Exists(Entity entity) => SlotOf(entity) != null;

    public bool HasComponent(Entity entity, ComponentType type) => SlotOf(entity)?.Data.ContainsKey(type.TypeIndex) == true;

    public unsafe void* GetComponentDataRawRO(Entity entity, int typeIndex) => (void*)DataOf(entity, typeIndex);

    public unsafe void AddComponentData<T>(Entity entity, T componentData) where T : unmanaged
    {
        var slot = SlotOf(entity) ?? throw new ArgumentException($"{entity} does not exist.");
        int index = ComponentType.IndexOf(typeof(T));
        if (!slot.Data.ContainsKey(index)) slot.Data[index] = Marshal.AllocHGlobal(Math.Max(1, sizeof(T)));
        *(T*)slot.Data[index] = componentData;
    }

    public unsafe void SetComponentData<T>(Entity entity, T componentData) where T : unmanaged =>
        *(T*)DataOf(entity, ComponentType.IndexOf(typeof(T))) = componentData;

    public unsafe T GetComponentData<T>(Entity entity) where T : unmanaged =>
        *(T*)DataOf(entity, ComponentType.IndexOf(typeof(T)));

    public EntityQuery CreateEntityQuery(params EntityQueryDesc[] queryDesc)
    {
        CheckAlive();
        return new EntityQuery(this, queryDesc);
    }

    internal void FreeAll()
    {
        for (int i = 1; i < _slots.Count; i++)
            if (_slots[i] != null)
                foreach (var data in _slots[i].Data.Values) Marshal.FreeHGlobal(data);
        _slots.Clear();
    }
}

public abstract class ComponentSystemBase : Il2CppSystem.Object
{
    public World World { get; internal set; }

    protected virtual void OnDestroy() { }

    internal void Destroy() => OnDestroy();
}

public abstract class SystemBase : ComponentSystemBase { }

public sealed class World : Il2CppSystem.Object, IDisposable
{
    private static readonly List<World> s_all = new();
    private readonly List<ComponentSystemBase> _systems = new();

    public World(string name)
    {
        Name = name;
        EntityManager = new EntityManager(this);
        s_all.Add(this);
    }

    public static IReadOnlyList<World> All => s_all;

    public string Name { get; }
    public bool IsCreated { get; private set; } = true;
    public EntityManager EntityManager { get; }

    /// <summary>
    /// Unity calls the system's OnCreate when it is added; this stub's systems have no OnCreate, so
    /// OnDestroy, called from Dispose, is the only callback they get.
    /// </summary>
    public T AddSystemManaged<T>(T system) where T : ComponentSystemBase
    {
        system.World = this;
        _systems.Add(system);
        return system;
    }

    public T GetExistingSystemManaged<T>() where T : ComponentSystemBase
    {
        foreach (var system in _systems)
            if (system is T found) return found;
        return null;
    }

    // Destroys the systems, frees every entity's component memory and leaves World.All.
    public void Dispose()
    {
        if (!IsCreated) return;
        foreach (var system in _systems) system.Destroy();
        _systems.Clear();
        EntityManager.FreeAll();
        IsCreated = false;
        s_all.Remove(this);
    }
}
