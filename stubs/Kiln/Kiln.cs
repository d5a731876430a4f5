// A stand-in for the Kiln mod API, not the real one: the members the mod calls, and a small Host.
using System.Reflection;

namespace Kiln;

public abstract class Mod
{
    public ModContext Context { get; internal set; } = null!;
    public virtual void OnLoad() { }
    public virtual void OnUnload() { }
}

public sealed record ModContext(string DataDirectory, Scheduler Scheduler);

public sealed class Scheduler
{
    TaskCompletionSource _next = new();

    public Task NextTick() => _next.Task;

    internal void Tick()
    {
        TaskCompletionSource now = _next;
        _next = new();  // continuations that run inline wait for the tick after this one
        now.SetResult();
    }
}

public static class Log
{
    public static void Info(string message) => Console.WriteLine($"[INFO] {message}");
    public static void Warn(string message) => Console.WriteLine($"[WARN] {message}");
}

public enum EventPriority { Normal, Late }

public sealed class SubscribeAttribute(EventPriority priority = EventPriority.Normal) : Attribute
{
    public EventPriority Priority { get; } = priority;
}

public readonly record struct EntityId(int Value)
{
    public override string ToString() => $"#{Value}";
}

public readonly record struct WorldPosition(double X, double Y, double Z);

public enum DamageKind { Ice, Fire }
[Flags] public enum EnemyFeatures { NoMiniMapDot = 1 }
[Flags] public enum SpawnFlags { AlwaysSpawn = 1 }

public sealed class CreatureVariant
{
    public string Id { get; set; } = "";
    public string Base { get; set; } = "";
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public float Scale { get; set; }
    public float XpFactor { get; set; }
    public float DamageFactor { get; set; }
    public Dictionary<DamageKind, float> Resistances { get; } = [];
    public (int Min, int Max) LootSlots { get; set; }
    public EnemyFeatures DisableFeatures { get; set; }
    public AiValues Ai { get; } = new();
}

public sealed class AiValues : Dictionary<string, string>
{
    public string? Get(string path) => this.GetValueOrDefault(path);
}

public sealed record CreatureSpawnRule(string Base, string Variant, double Chance, bool Flag1, bool Flag2);

public sealed record CreatureVariantAppliedEvent(EntityId Entity, CreatureVariant Variant, bool Natural);

public sealed record CreatureInfo(int Level, float Scale);

public sealed record CreatureSpawnOptions(string? Tag = null, SpawnFlags Flags = 0, bool DespawnOnUnload = true);

sealed class Registration(Action undo) : IDisposable
{
    public static IDisposable Add<T>(ICollection<T> to, T item)
    {
        to.Add(item);
        return new Registration(() => to.Remove(item));
    }

    public void Dispose() => undo();
}

public static class CreatureVariants
{
    internal static readonly Dictionary<string, CreatureVariant> Variants = [];
    internal static readonly List<CreatureSpawnRule> Rules = [];

    public static IDisposable Register(CreatureVariant variant) => Registration.Add(Variants, new(variant.Id, variant));
    public static IDisposable AddSpawnRule(CreatureSpawnRule rule) => Registration.Add(Rules, rule);
}

// The /creature commands are not rebuilt: only listed while registered.
public static class CreatureAdminCommands
{
    public static IDisposable Register() => Registration.Add(Host.Commands, "/creature");
}

public static class Spawn
{
    public static bool WorldRunning { get; internal set; }
}

public readonly record struct CreatureRef(EntityId Entity)
{
    public AiValues Ai => Creatures.World.GetValueOrDefault(Entity)?.Ai ?? new();
    public CreatureInfo? Inspect() => Creatures.World.TryGetValue(Entity, out CreatureVariant? v) ? new(v?.Level ?? 1, v?.Scale ?? 1f) : null;
}

public static class Creatures
{
    internal static readonly Dictionary<EntityId, CreatureVariant?> World = [];

    public static bool Available { get; set; } = true;

    public static CreatureRef Of(EntityId entity) => new(entity);
    public static Task<EntityId> Spawn(string variantId, WorldPosition at, float yaw, CreatureSpawnOptions options) =>
        Task.FromResult(Create(CreatureVariants.Variants[variantId], false));

    internal static EntityId Create(CreatureVariant? variant, bool natural)
    {
        var entity = new EntityId(World.Count + 1);
        World[entity] = variant;
        if (variant != null)
            Host.Raise(new CreatureVariantAppliedEvent(entity, variant, natural));
        return entity;
    }
}

public static class Host
{
    static readonly List<Mod> _mods = [];

    public static List<string> Commands { get; } = [];

    public static void Load(Mod mod, string dataDirectory)
    {
        mod.Context = new ModContext(dataDirectory, new Scheduler());
        _mods.Add(mod);
        mod.OnLoad();
    }

    public static void StartWorld() => Spawn.WorldRunning = true;

    public static void Tick()
    {
        foreach (Mod mod in _mods)
            mod.Context.Scheduler.Tick();
    }

    public static EntityId SpawnNatural(string blueprint, Random random)
    {
        CreatureSpawnRule? rule = CreatureVariants.Rules.FirstOrDefault(r => r.Base == blueprint && random.NextDouble() < r.Chance);
        return Creatures.Create(rule == null ? null : CreatureVariants.Variants[rule.Variant], true);
    }

    // Each mod's scheduler goes with it, so its pending ticks never come.
    public static void Unload()
    {
        foreach (Mod mod in _mods)
            mod.OnUnload();
        _mods.Clear();
        Spawn.WorldRunning = false;
    }

    internal static void Raise(object e)
    {
        var calls = from mod in _mods
                    from method in mod.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    let subscribe = method.GetCustomAttribute<SubscribeAttribute>()
                    where subscribe != null && method.GetParameters()[0].ParameterType == e.GetType()
                    orderby subscribe.Priority
                    select (mod, method);
        foreach (var (mod, method) in calls)
            method.Invoke(mod, [e]);
    }
}
