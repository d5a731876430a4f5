/*
 * Tests drive the mod through the stub host. Each test can write elite.json into a fresh temp
 * folder, loads the mod, and then checks the captured console log and inspected creatures. The
 * constructor captures console output and resets the shared creature flag, and Dispose unloads the
 * mod and deletes the folder. Helpers spawn a variant directly, or run a seeded natural spawn of
 * the base blueprint.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Kiln;
using Xunit;

namespace EliteVukah.Tests;

// One class, since the host's state is shared; each test loads the mod as example/ does, then unloads.
public sealed class EliteVukahTests : IDisposable
{
    const string Vukah = "Enemy_Vukah_Melee";
    readonly StringWriter _log = new();
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public EliteVukahTests()
    {
        // The stub Log writes to Console, so every Info and Warn line lands in _log for Logged to
        // read.
        Console.SetOut(_log);
        // This static flag outlives each test instance, and
        // WithoutCreatures_WarnsAndRegistersNothing sets it false, so it is reset here.
        Creatures.Available = true;
    }

    public void Dispose()
    {
        // Tests that already unloaded are unloaded again; with no mods left this only clears the
        // list and stops the world.
        Host.Unload();
        Directory.Delete(_dir, true);
    }

    string Logged => _log.ToString();

    void Load(string? json, bool startWorld = true)
    {
        if (json != null)
            File.WriteAllText(Path.Combine(_dir, "elite.json"), json);
        Host.Load(new EliteVukahMod(), _dir);
        if (startWorld)
            Host.StartWorld();
    }

    static void Tick(int ticks)
    {
        for (int i = 0; i < ticks; i++)
            Host.Tick();
    }

    static CreatureInfo? Spawned(string variant = EliteVukahMod.VariantId) =>
        Creatures.Of(Creatures.Spawn(variant, default, 0f, new()).Result).Inspect();

    /// <summary>
    /// A rule chance of 1 always passes the stub's NextDouble check and 0 never does; a creature
    /// with no variant inspects as level 1.
    /// </summary>
    static int NaturalLevel() => Creatures.Of(Host.SpawnNatural(Vukah, new Random(1))).Inspect()!.Level;

    [Fact]
    public void Settings_AreWrittenFirst_ReadInAnyCase_AndDefaultWhenBroken()
    {
        Load(null);
        Assert.Equivalent(new Settings(), JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(_dir, "elite.json"))));
        Host.Unload();
        // The keys differ in case from the settings names, yet 35 and 2 must arrive, so names are
        // matched regardless of case.
        Load("""{"level": 35, "SCALE": 2, "viewRange": 50}""");
        Assert.Equal(new CreatureInfo(35, 2f), Spawned());
        Assert.Contains("view range 50", Logged);
        Host.Unload();
        Load("{ broken");
        Assert.Contains("[WARN] elite-vukah: " + _dir, Logged);
        Assert.Equal(new CreatureInfo(20, 1.4f), Spawned());
    }

    [Fact]
    public void NaturalSpawns_BecomeElitesByChance()
    {
        Load("""{"Chance": 1}""");
        Assert.Equal(20, NaturalLevel());
        Assert.Contains("(natural spawn): level 20", Logged);
        Host.Unload();
        Load("""{"Chance": 0}""");
        Assert.Equal(1, NaturalLevel());
    }

    [Fact]
    public void Unload_TakesAllBack_AndCountsOnlyElites()
    {
        Load("""{"Chance": 1}""");
        Assert.Contains("/creature", Host.Commands);
        NaturalLevel();
        Spawned();
        using (CreatureVariants.Register(new CreatureVariant { Id = "other", Base = Vukah }))
            Spawned("other");
        Host.Unload();
        // Three creatures spawn, but only the natural and the direct elite log "elite #"; the
        // "other" variant's registration is removed by the using block.
        Assert.Equal(2, Regex.Matches(Logged, "elite #").Count);
        Assert.Contains("(2 elite(s) this session)", Logged);
        Assert.Empty(Host.Commands);
    }

    [Fact]
    public void Demo_SpawnsOnlyOnceTheWorldRuns()
    {
        Load("""{"Demo": [1, 2, 3]}""", startWorld: false);
        Tick(100);
        Assert.DoesNotContain("demo elite", Logged);
        Host.StartWorld();
        Tick(30);
        Assert.Contains("(spawned)", Logged);
        Host.Unload();
        Load("""{"Demo": [1, 2]}""");
        Tick(30);
        Assert.Single(Regex.Matches(Logged, "demo elite"));
    }

    [Fact]
    public void WithoutCreatures_WarnsAndRegistersNothing()
    {
        Creatures.Available = false;
        Load(null);
        Assert.Contains("[WARN] elite-vukah: kiln.creatures is not available", Logged);
        Assert.Empty(Host.Commands);
    }
}
