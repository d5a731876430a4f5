using System.Globalization;
using System.Text.Json;
using Kiln;

namespace EliteVukah;

/// <summary>Config for the elite variant: <c>elite.json</c> in the mod's data directory, written with
/// defaults on first run.</summary>
public sealed class Settings
{
    /// <summary>Fraction of natural Vukah spawns that come out as elites.</summary>
    public double Chance { get; set; } = 0.2;
    public int Level { get; set; } = 20;
    public float Scale { get; set; } = 1.4f;
    public float ViewRange { get; set; } = 30f;
    public float AggroRange { get; set; } = 16f;
    /// <summary>If set, spawn one demo elite at [x,y,z] once the world is up.</summary>
    public double[]? Demo { get; set; }
}

/// <summary>
/// Registers an "elite" Vukah variant built on the <c>Enemy_Vukah_Melee</c> blueprint: higher level,
/// bigger, 2.5x the XP, 30% more damage, some ice and fire resistance, 2-6 loot slots and a longer
/// view and aggro range. A configurable share of natural Vukah spawns comes out as elites, and the
/// /creature admin commands are registered.
/// </summary>
public sealed class EliteVukahMod : Mod
{
    public const string VariantId = "elite_vukah";

    /// <summary>AI path of the creature's view range.</summary>
    const string ViewRangePath = "combatCommitmentSetup.view.range";

    readonly List<IDisposable> _registrations = [];
    Settings _settings = new();
    /// <summary>
    /// Counts both natural and commanded elites since load.
    /// </summary>
    int _elites;

    public override void OnLoad()
    {
        _settings = LoadSettings();

        if (!Creatures.Available)
        {
            Log.Warn("elite-vukah: kiln.creatures is not available on this server; nothing to do");
            return;
        }

        _registrations.Add(Kiln.CreatureVariants.Register(new CreatureVariant
        {
            Id = VariantId,
            Base = "Enemy_Vukah_Melee",
            Name = "Elite Vukah",
            Level = _settings.Level,
            Scale = _settings.Scale,
            XpFactor = 2.5f,
            DamageFactor = 1.3f,
            Resistances = { [DamageKind.Ice] = 0.5f, [DamageKind.Fire] = 0.6f },
            LootSlots = (2, 6),
            DisableFeatures = EnemyFeatures.NoMiniMapDot,
            Ai =
            {
                [ViewRangePath] = _settings.ViewRange.ToString(CultureInfo.InvariantCulture),
                ["combatCommitmentSetup.gain.inRange.range"] = _settings.AggroRange.ToString(CultureInfo.InvariantCulture),
                ["combatCommitmentSetup.view.coneHalfAngle"] = "120",
            },
        }));

        // A zero or negative chance registers no spawn rule, so elites then come only from the
        // admin commands or the demo.
        if (_settings.Chance > 0)
        {
            _registrations.Add(Kiln.CreatureVariants.AddSpawnRule(
                new CreatureSpawnRule("Enemy_Vukah_Melee", VariantId, _settings.Chance, false, false)));
        }

        _registrations.Add(CreatureAdminCommands.Register());

        // P0 renders a chance of 0.2 as about "20 %", with the exact form depending on the current
        // culture.
        Log.Info($"elite-vukah: variant {VariantId} (level {_settings.Level}, scale {_settings.Scale}, " +
                 $"view {_settings.ViewRange} m), {_settings.Chance:P0} of natural Vukah spawns; /creature registered");

        // The list pattern matches only an array of exactly three numbers; any other length spawns
        // no demo. The task is not awaited, so OnLoad returns at once; a failure is logged.
        if (_settings.Demo is [var x, var y, var z])
            _ = SpawnDemo(new WorldPosition(x, y, z)).ContinueWith(
                t => Log.Warn($"elite-vukah: demo elite: {t.Exception!.InnerException!.Message}"),
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
    }

    /// <summary>Logs each elite as the variant is applied.</summary>
    [Subscribe(priority: EventPriority.Late)]
    void OnElite(CreatureVariantAppliedEvent e)
    {
        // Every variant's applied event arrives here, so others are filtered out.
        if (e.Variant.Id != VariantId) return;
        _elites++;
        CreatureRef creature = Creatures.Of(e.Entity);
        CreatureInfo? info = creature.Inspect();
        Log.Info($"elite-vukah: elite {e.Entity} ({(e.Natural ? "natural spawn" : "spawned")}): " +
                 $"level {info?.Level}, scale {info?.Scale:0.##}, view range " +
                 $"{Creatures.Of(e.Entity).Ai.Get(ViewRangePath)}");
    }

    async Task SpawnDemo(WorldPosition at)
    {
        while (!Spawn.WorldRunning)                   // entities cannot be created before the world is up
            await Context.Scheduler.NextTick();
        // After the world reports running, wait 25 more ticks before spawning.
        for (int i = 0; i < 25; i++)
            await Context.Scheduler.NextTick();

        EntityId entity = await Creatures.Spawn(VariantId, at, 0f, new CreatureSpawnOptions
        {
            Tag = "elite-demo",
            Flags = SpawnFlags.AlwaysSpawn,
            DespawnOnUnload = false,
        });
        Log.Info($"elite-vukah: demo elite {entity} at {at}");
    }

    public override void OnUnload()
    {
        foreach (IDisposable d in _registrations)
            d.Dispose();
        Log.Info($"elite-vukah: unloading ({_elites} elite(s) this session); elites turn back into Vukahs");
    }

    Settings LoadSettings()
    {
        string path = Path.Combine(Context.DataDirectory, "elite.json");
        // Case-insensitive names let "chance" or "CHANCE" bind to Chance.
        var json = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), json) ?? new Settings();
            Directory.CreateDirectory(Context.DataDirectory);
            File.WriteAllText(path, JsonSerializer.Serialize(new Settings(), json)); // emit the defaults
        }
        catch (Exception ex)
        {
            Log.Warn($"elite-vukah: {path}: {ex.Message}; using the defaults");
        }
        return new Settings();
    }
}
